/*
 * Edits the vault's name together with program settings: auto-lock minutes, lock on minimize,
 * clipboard seconds, language and theme. Nothing is applied until every field has been checked, so
 * invalid input changes nothing. The settings are then written, the language is switched and the
 * theme re-applied, and only a changed name goes through the save callback, whose failure keeps
 * the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// Einstellungen des Programms (Sperren, Zwischenablage, Sprache, Design) und der Name des Tresors.
/// Der Name steht im Tresor und wird über <c>save</c> gespeichert, der Rest in <see cref="AppSettings"/>.
/// </summary>
public sealed class SettingsWindow : DialogBase
{
    /// <summary>
    /// The order matches the items of the language box; the index links the two.
    /// </summary>
    private static readonly string[] Languages = ["auto", "de", "en"];

    private readonly VaultSession _session;
    private readonly Func<bool> _save;
    private readonly TextBox _name, _minutes, _seconds;
    private readonly CheckBox _lockOnMinimize;
    private readonly ComboBox _language;

    public SettingsWindow(VaultSession session, Func<bool> save) : base(Localizer.Localize("Einstellungen"), 480)
    {
        _session = session;
        _save = save;
        var s = AppSettings.Current;

        AddLabel(Localizer.Localize("Name des Tresors"));
        _name = Add(new TextBox { Text = session.Vault.Name });

        AddLabel(Localizer.Localize("Automatisch sperren nach (Minuten, 1–240)"));
        _minutes = Add(new TextBox { Text = s.AutoLockMinutes.ToString(), Width = 80, HorizontalAlignment = HorizontalAlignment.Left });
        _lockOnMinimize = Add(new CheckBox { Content = Localizer.Localize("Beim Minimieren sperren"), IsChecked = s.LockOnMinimize, Margin = new Thickness(0, 8, 0, 0) });

        AddLabel(Localizer.Localize("Zwischenablage leeren nach (Sekunden, 5–300)"));
        _seconds = Add(new TextBox { Text = s.ClipboardSeconds.ToString(), Width = 80, HorizontalAlignment = HorizontalAlignment.Left });

        AddLabel(Localizer.Localize("Sprache"));
        // A stored language not in the list gives index -1, which Math.Max turns into 0, the
        // automatic choice.
        _language = Add(new ComboBox
        {
            ItemsSource = new[] { Localizer.Localize("Automatisch (wie Windows)"), "Deutsch", "English" },
            SelectedIndex = Math.Max(0, Array.IndexOf(Languages, s.Language)),
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        var note = Add(new TextBlock { Text = Localizer.Localize("Eine andere Sprache gilt für Fenster, die danach geöffnet werden."), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        note.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");

        // The switch applies and saves the theme itself, at once.
        AddLabel(Localizer.Localize("Design"));
        Add(new ThemeSwitch { HorizontalAlignment = HorizontalAlignment.Left });

        AddButtons(Localizer.Localize("Speichern"), OnOk);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // A message from an earlier attempt is hidden before checking again.
        ErrorText.Visibility = Visibility.Collapsed;
        var name = _name.Text.Trim();
        if (name.Length == 0) { ShowError(Localizer.Localize("Bitte einen Namen für den Tresor eingeben.")); return; }
        // "0", "abc" or "241" are rejected; 1 and 240 are accepted.
        if (!int.TryParse(_minutes.Text.Trim(), out var minutes) || minutes is < 1 or > 240)
        { ShowError(Localizer.Localize("Automatisch sperren: bitte eine Zahl von 1 bis 240 eingeben.")); return; }
        if (!int.TryParse(_seconds.Text.Trim(), out var seconds) || seconds is < 5 or > 300)
        { ShowError(Localizer.Localize("Zwischenablage: bitte eine Zahl von 5 bis 300 eingeben.")); return; }

        var s = AppSettings.Current;
        s.AutoLockMinutes = minutes;
        s.ClipboardSeconds = seconds;
        s.LockOnMinimize = _lockOnMinimize.IsChecked == true;
        // With no selection, the index -1 becomes 0 and the language becomes automatic.
        var language = Languages[Math.Max(0, _language.SelectedIndex)];
        if (language != s.Language)
        {
            s.Language = language;
            // Already open windows keep their texts, as the note under the box says.
            Localizer.Set(language);
            // Re-applying the theme swaps the logo for the new language.
            ThemeManager.Apply(ThemeManager.Current);
        }
        // The settings are stored before the name is saved, so they stay in effect even if that
        // save fails.
        AppSettings.Save();

        if (name != _session.Vault.Name)
        {
            _session.Vault.Name = name;
            // Touching marks the vault as changed before the save callback writes it.
            _session.Vault.Touch();
            // save reports its own error; the dialog stays open then.
            if (!_save()) return;
        }
        // Setting the result closes the dialog and reports success to the caller.
        DialogResult = true;
    }
}
