using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>Dialog zum Hinterlegen eines TOTP-Schlüssels an einem Eintrag.</summary>
public sealed class TotpWindow : DialogBase
{
    private readonly TextBox _input;
    private readonly TextBlock _preview;

    public string? Value { get; private set; }

    public TotpWindow(string current) : base(Localizer.Localize("2FA einrichten"), 500)
    {
        Add(new TextBlock
        {
            Text = Localizer.Localize("Die Webseite zeigt beim Einrichten der Zwei-Faktor-Anmeldung einen QR-Code. " +
                       "Darunter steht meist ein Link «Code manuell eingeben» oder «Schlüssel anzeigen». ") +
                   Localizer.Localize("Füge diesen Schlüssel (z. B. JBSW Y3DP EHPK 3PXP) oder einen otpauth://-Link hier ein."),
            TextWrapping = TextWrapping.Wrap
        }).SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");

        AddLabel(Localizer.Localize("Geheimer Schlüssel oder otpauth://-Link"));
        _input = Add(new TextBox { Text = current, FontFamily = new FontFamily("Consolas") });

        _preview = Add(new TextBlock { Margin = new Thickness(0, 10, 0, 0), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        _preview.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");

        // Parses again on every keystroke, so the preview follows the text as it is typed or
        // pasted.
        _input.TextChanged += (_, _) => Preview();
        Loaded += (_, _) => { _input.Focus(); _input.SelectAll(); };
        // Runs once immediately so a secret passed in as current is validated and shown before any
        // edit.
        Preview();

        AddButtons(Localizer.Localize("Übernehmen"), (_, _) =>
        {
            var spec = Totp.Parse(_input.Text);
            if (spec is null) { ShowError(Localizer.Localize("Das ist kein gültiger 2FA-Schlüssel.")); return; }
            string text = _input.Text.Trim();
            // Einen gültigen Link übernehmen wir vollständig (inkl. Issuer), reine Schlüssel nicht.
            Value = text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) ? text : spec.ToUri();
            DialogResult = true;
        }, isDefault: true);
    }

    private void Preview()
    {
        var spec = Totp.Parse(_input.Text);
        // Whitespace-only input shows nothing, unparseable input shows a hint, and valid input
        // shows the code for the current UTC time.
        _preview.Text = _input.Text.Trim().Length == 0 ? ""
            : spec is null ? Localizer.Localize("Noch kein gültiger Schlüssel.")
            : Localizer.Format("Aktueller Code: {0}. Vergleiche ihn mit der Webseite, bevor du die Einrichtung dort abschliesst.", spec.Code(DateTimeOffset.UtcNow));
    }
}
