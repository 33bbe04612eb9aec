using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// Erzeugt ein zufälliges Passwort in der gewählten Länge und aus den gewählten Zeichenarten,
/// zeigt seine Stärke und kopiert es befristet in die Zwischenablage.
/// </summary>
public sealed class GeneratorWindow : DialogBase
{
    private readonly TextBox _output;
    private readonly TextBlock _strength;
    private readonly TextBlock _lengthText;
    private readonly Slider _length;
    private readonly CheckBox _upper, _lower, _digits, _symbols;

    /// <summary>Das übernommene Passwort, wenn das Fenster mit pick geöffnet wurde.</summary>
    public string? Password { get; private set; }

    /// <summary>
    /// pick: the main button hands the password to <see cref="Password"/> and closes with DialogResult
    /// true; otherwise it copies the password through <see cref="SecureClipboard"/> and closes.
    /// </summary>
    public GeneratorWindow(bool pick) : base(Localizer.Localize("Passwort-Generator"), 480)
    {
        _output = Add(new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 16, Padding = new Thickness(4) });
        _strength = Add(new TextBlock { Margin = new Thickness(0, 4, 0, 0), FontSize = 13 });

        _lengthText = AddLabel("");
        _length = Add(new Slider { Minimum = 8, Maximum = 64, Value = 20, IsSnapToTickEnabled = true, TickFrequency = 1 });

        AddLabel(Localizer.Localize("Zeichenarten"));
        _upper = Kind(Localizer.Localize("Grossbuchstaben (A–Z)"));
        _lower = Kind(Localizer.Localize("Kleinbuchstaben (a–z)"));
        _digits = Kind(Localizer.Localize("Ziffern (0–9)"));
        _symbols = Kind(Localizer.Localize("Sonderzeichen (!#$%…)"));

        var again = Add(new Button { Content = Localizer.Localize("Neu"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96, Margin = new Thickness(0, 14, 0, 0) });
        again.Click += (_, _) => Generate();
        _length.ValueChanged += (_, _) => Generate();
        Generate();

        AddButtons(pick ? Localizer.Localize("Übernehmen") : Localizer.Localize("Kopieren"), (_, _) =>
        {
            // Empty only when no kind is chosen; that message is already shown.
            if (_output.Text.Length == 0) return;
            if (pick) { Password = _output.Text; DialogResult = true; }
            else if (SecureClipboard.Copy(_output.Text)) Close();
            else ShowError(Localizer.Localize("Die Zwischenablage ist gerade belegt. Bitte nochmals versuchen."));
        });

        CheckBox Kind(string text)
        {
            var box = Add(new CheckBox { Content = text, IsChecked = true, Margin = new Thickness(0, 2, 0, 2) });
            box.Click += (_, _) => Generate();
            return box;
        }
    }

    private void Generate()
    {
        int length = (int)_length.Value;
        _lengthText.Text = Localizer.Format("Länge: {0} Zeichen", length);
        bool upper = _upper.IsChecked == true, lower = _lower.IsChecked == true,
             digits = _digits.IsChecked == true, symbols = _symbols.IsChecked == true;
        ErrorText.Visibility = Visibility.Collapsed;
        if (!(upper || lower || digits || symbols))
        {
            _output.Text = "";
            ShowError(Localizer.Localize("Bitte mindestens eine Zeichenart wählen."));
        }
        else
            _output.Text = PasswordGenerator.Generate(length, upper, lower, digits, symbols);
        Strength.Show(_strength, _output.Text);
    }
}

/// <summary>Die Stärke eines Passworts als farbiger Text (Generator und neuer Tresor).</summary>
internal static class Strength
{
    public static void Show(TextBlock target, string password)
    {
        if (password.Length == 0) { target.Text = ""; return; }
        var level = PasswordStrength.Rate(password);
        target.Foreground = Dialogs.StrengthBrush(level);
        target.Text = level switch
        {
            StrengthLevel.VeryWeak => Localizer.Localize("Stärke: sehr schwach"),
            StrengthLevel.Weak => Localizer.Localize("Stärke: schwach"),
            StrengthLevel.Medium => Localizer.Localize("Stärke: mittel"),
            StrengthLevel.Strong => Localizer.Localize("Stärke: stark"),
            _ => Localizer.Localize("Stärke: sehr stark"),
        };
    }
}
