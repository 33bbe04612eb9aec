/*
 * Draws a two-part switch with a sun segment on the left and a moon segment on the right, each
 * holding a small vector icon. Clicking a segment applies its theme through ThemeManager and saves
 * it to AppSettings. Sync restyles both segments whenever ThemeManager.Changed fires. The handler
 * is added on Loaded and removed on Unloaded, so it is attached only while the control is shown.
 * All colours are resource references, so they follow resource swaps without re-running Mark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CodeSafe.App;

/// <summary>
/// Einstellung «Design»: ein Schalter mit kleiner Sonne und Mond — das farbige Symbol zeigt das
/// aktuelle Design an («Hell» die Sonne, «Dunkel» den Mond, Programm-Schalter).
/// </summary>
public sealed class ThemeSwitch : StackPanel
{
    private readonly Border _sun;
    private readonly Border _moon;

    public ThemeSwitch()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        // The left flag rounds the sun's left corners and the moon's right corners, so the two
        // segments read as one pill.
        _sun = Segment(SunIcon(), Localizer.Localize("Helles Design"), true);
        _moon = Segment(MoonIcon(), Localizer.Localize("Dunkles Design"), false);
        _sun.MouseLeftButtonUp += (_, _) => Choose("Hell");
        _moon.MouseLeftButtonUp += (_, _) => Choose("Dunkel");
        Children.Add(_sun);
        Children.Add(_moon);
        // Sync runs on Loaded as well as on Changed, so the marking is right the moment the
        // control appears, not only after the next theme change.
        Loaded += (_, _) =>
        {
            ThemeManager.Changed += Sync;
            Sync();
        };
        Unloaded += (_, _) => ThemeManager.Changed -= Sync;
    }

    /// <summary>Wählt ein Design (sonst nichts) und merkt es sich.</summary>
    private static void Choose(string theme)
    {
        // Clicking the segment that is already active neither re-applies the theme nor writes the
        // settings file again.
        if (ThemeManager.Current == theme)
            return;
        // Nothing here restyles the segments; that comes from Sync through ThemeManager.Changed.
        ThemeManager.Apply(theme);
        AppSettings.Current.Theme = theme;
        AppSettings.Save();
    }

    /// <summary>Rahmen färbt in «Gold», das gewählte Symbol in Schriftfarbe.</summary>
    private void Sync()
    {
        // Any theme other than "Hell" marks the moon.
        bool sun = ThemeManager.Current == "Hell";
        Mark(_sun, sun, true);
        Mark(_moon, !sun, false);
    }

    private static void Mark(Border b, bool on, bool left)
    {
        // SetResourceReference stores a lookup key rather than a brush, so a later resource swap
        // recolours the border automatically.
        b.SetResourceReference(Border.BorderBrushProperty, on ? "GoldBrush" : "LineBrush");
        if (on)
            b.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        else
            b.Background = Brushes.Transparent;
        // Only one segment is active at a time. The inactive one drops the edge it shares with the
        // active one, so the seam is not drawn twice. For example, with "Hell" the sun gets 1 on
        // all sides and the moon gets (0,1,1,1).
        b.BorderThickness = on
            ? new Thickness(1.0)
            : left ? new Thickness(1.0, 1.0, 0.0, 1.0) : new Thickness(0.0, 1.0, 1.0, 1.0);
        // Segment always assigns Child, so the null-forgiving operator holds.
        foreach (Shape s in FindShapes(b.Child!))
        {
            string key = on ? "TextBrush" : "SubTextBrush";
            // Only brushes already set are replaced. The sun's ellipse keeps having no stroke and
            // its rays keep having no fill.
            if (s.Fill != null) s.SetResourceReference(Shape.FillProperty, key);
            if (s.Stroke != null) s.SetResourceReference(Shape.StrokeProperty, key);
        }
    }

    /// <summary>
    /// Walks Viewbox (a Decorator) and Canvas (a Panel) down to the Ellipse, Line and Path leaves;
    /// other elements yield nothing.
    /// </summary>
    private static IEnumerable<Shape> FindShapes(UIElement e) => e switch
    {
        Shape shape => new[] { shape },
        Panel panel => panel.Children.OfType<UIElement>().SelectMany(FindShapes),
        Decorator { Child: { } c } => FindShapes(c),
        _ => []
    };

    private static Border Segment(UIElement icon, string tip, bool left) => new()
    {
        Width = 36,
        Height = 28,
        Cursor = Cursors.Hand,
        ToolTip = tip,
        CornerRadius = left ? new CornerRadius(6, 0, 0, 6) : new CornerRadius(0, 6, 6, 0),
        Background = Brushes.Transparent,
        Child = icon
    };

    // Brushes.Gray ist nur ein Platzhalter für Fill/Stroke — Mark ersetzt ihn durch die Farben des Designs.
    private static UIElement SunIcon()
    {
        var c = new Canvas { Width = 32, Height = 32 };
        c.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = Brushes.Gray, Margin = new Thickness(10, 10, 0, 0) });
        for (int i = 0; i < 8; i++)
        {
            // There are eight rays 45° apart. For i = 2, a = π/2, and the ray runs from (16, 25.5)
            // to (16, 29), pointing down because y grows downward. The rays start at radius 9.5,
            // outside the 6-radius disc centred on (16,16).
            double a = i * Math.PI / 4;
            c.Children.Add(new Line
            {
                X1 = 16 + 9.5 * Math.Cos(a),
                Y1 = 16 + 9.5 * Math.Sin(a),
                X2 = 16 + 13 * Math.Cos(a),
                Y2 = 16 + 13 * Math.Sin(a),
                Stroke = Brushes.Gray,
                StrokeThickness = 2.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
        return Scaled(c);
    }

    private static UIElement MoonIcon()
    {
        // Cutting a 9.5-radius circle at (21,11) out of an 11-radius circle at (15,16) leaves a
        // crescent that opens to the upper right.
        var g = new CombinedGeometry(GeometryCombineMode.Exclude,
            new EllipseGeometry(new Point(15, 16), 11, 11),
            new EllipseGeometry(new Point(21, 11), 9.5, 9.5));
        var c = new Canvas { Width = 32, Height = 32 };
        c.Children.Add(new Path { Data = g, Fill = Brushes.Gray });
        return Scaled(c);
    }

    /// <summary>
    /// The 32×32 canvas is scaled down to 14×14 and centred in the segment.
    /// </summary>
    private static UIElement Scaled(Canvas c) => new Viewbox
    {
        Width = 14,
        Height = 14,
        Child = c,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
}
