/*
 * Switches between the dark and light look. Apply loads the matching theme dictionary into the
 * first merged slot of the application resources, keeps it in _colours, sets Current and the
 * window icon, and colours every open window's title bar through DWM. On its first call it also
 * registers class handlers, so windows loaded later get the icon and title bar colours and context
 * menus get the current dictionary when they open. Changed is raised last, once all resources are
 * in place.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace CodeSafe.App;

/// <summary>Schaltet zwischen dunklem und hellem Aussehen um.</summary>
public static class ThemeManager
{
    static System.Windows.Media.ImageSource? _icon;
    static ResourceDictionary? _colours;
    static bool _hooked;

    public static event Action? Changed;
    /// <summary>«Dunkel» oder «Hell» – zuletzt angewendet.</summary>
    public static string Current { get; private set; } = "Dunkel";

    /// <summary>Gibt einem Element (etwa einem Kontextmenü) die aktuellen Farben.</summary>
    public static void Recolour(FrameworkElement element)
    {
        // Does nothing until Apply has run at least once.
        if (_colours is null) return;
        var merged = element.Resources.MergedDictionaries;
        // Nothing to do when the element already carries exactly the current dictionary.
        if (merged.Count == 1 && merged[0] == _colours) return;
        // Clearing removes all of the element's merged dictionaries, so an earlier theme is not
        // left alongside the new one.
        merged.Clear();
        merged.Add(_colours);
    }

    public static void Apply(string theme)
    {
        // Any value other than "Hell" selects dark.
        var light = theme == "Hell";
        var dict = new ResourceDictionary { Source = new Uri($"pack://application:,,,/CodeSafe;component/Themes/{(light ? "Light" : "Dark")}.xaml") };
        // In English the LogoClaim resource is replaced with a separate logo image for each look.
        if (Localizer.English)
            dict["LogoClaim"] = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/CodeSafe;component/Assets/logo-claim-{(light ? "hell" : "dunkel")}-en.png"));
        var merged = Application.Current.Resources.MergedDictionaries;
        // Slot 0 is replaced rather than appended to, so the theme stays first and other merged
        // dictionaries stay in place.
        if (merged.Count > 0) merged[0] = dict; else merged.Add(dict);
        _colours = dict;
        Current = light ? "Hell" : "Dunkel";
        _icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(
            $"pack://application:,,,/CodeSafe;component/Assets/{(light ? "CodeSafe-hell" : "CodeSafe")}.ico"));
        foreach (Window w in Application.Current.Windows)
        {
            w.Icon = _icon;
            ColourTitleBar(w);
        }
        // Später geladene Fenster und geöffnete Kontextmenüs erhalten Symbol und Farben ebenfalls.
        if (!_hooked)
        {
            // Class handlers stay registered for the life of the program, so _hooked keeps them
            // from being added twice.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                {
                    // _icon is read when the window loads, so windows loaded after a later theme
                    // switch get the newer icon.
                    if (s is Window w) { if (_icon is not null) w.Icon = _icon; ColourTitleBar(w); }
                }));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ContextMenu), System.Windows.Controls.ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Recolour((FrameworkElement)s)));
            _hooked = true;
        }
        Changed?.Invoke();
    }

    /// <summary>Färbt die Titelleiste des Fensters passend zum Aussehen ein.</summary>
    public static void ColourTitleBar(Window w)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // A window without a handle yet is skipped here; the Loaded handler colours it later.
            if (hwnd == IntPtr.Zero) return;
            var dark = Current == "Dunkel" ? 1 : 0;
            // If setting the flag through the first attribute number returns nonzero, it is tried
            // again with attribute 19.
            if (Native.DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0)
                Native.DwmSetWindowAttribute(hwnd, 19, ref dark, 4);
            if (_colours?["HeaderBrush"] is System.Windows.Media.SolidColorBrush hb
                && _colours["TextBrush"] is System.Windows.Media.SolidColorBrush tb)
            {
                // Packs the colour with red in the low byte, then green, then blue; R=0x20,
                // G=0x30, B=0x40 gives 0x403020.
                int Ref(System.Windows.Media.Color c) => c.R | (c.G << 8) | (c.B << 16);
                int caption = Ref(hb.Color), text = Ref(tb.Color);
                Native.DwmSetWindowAttribute(hwnd, 35, ref caption, 4);     // DWMWA_CAPTION_COLOR
                Native.DwmSetWindowAttribute(hwnd, 36, ref text, 4);        // DWMWA_TEXT_COLOR
            }
        }
        catch { }   // ältere Systeme ohne diese Fensterattribute
    }
}
