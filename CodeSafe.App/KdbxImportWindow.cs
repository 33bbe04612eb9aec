/*
 * Imports a KeePass .kdbx file into an open vault without putting the vault at risk if the import
 * fails. The user picks the database file, types its master password and may pick a key file; OnOk
 * then reads and decrypts everything on a background thread. The import runs against a scratch
 * vault that holds copies of the current groups. Only after it succeeds are new groups and all
 * imported entries merged into the real vault, and Result is set for the caller.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>Importiert eine KeePass-Datenbank (.kdbx) in den aktuellen Tresor.</summary>
public sealed class KdbxImportWindow : DialogBase
{
    /// <summary>
    /// The vault that receives the merged groups and entries once an import succeeds.
    /// </summary>
    private readonly Vault _vault;
    private readonly PasswordBox _password;
    private readonly Button _fileButton;
    private readonly Button _keyButton;
    private readonly Button _ok;
    private readonly ProgressBar _busy;
    /// <summary>
    /// Path of the chosen .kdbx file. It stays null until the picker returns a file, and OnOk
    /// refuses to run while it is null.
    /// </summary>
    private string? _file;
    /// <summary>
    /// Optional key file path. Null means no key file is passed to the import.
    /// </summary>
    private string? _keyFile;

    /// <summary>
    /// Set only on success, just before DialogResult becomes true, so the caller should read it
    /// only after a true dialog result.
    /// </summary>
    public KdbxImportResult Result { get; private set; } = null!;

    public KdbxImportWindow(Vault vault) : base(Localizer.Localize("KeePass-Datei importieren"), 480)
    {
        _vault = vault;

        Add(new TextBlock
        {
            Text = Localizer.Localize("Liest eine Datenbank von KeePass, KeePassXC, KeeWeb oder Strongbox (.kdbx) und übernimmt alle Einträge. " +
                       "Die KeePass-Datei selbst bleibt unverändert."),
            TextWrapping = TextWrapping.Wrap
        }).SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");

        AddLabel(Localizer.Localize("KeePass-Datei"));
        _fileButton = Add(new Button { Content = Localizer.Localize("Datei wählen…"), HorizontalAlignment = HorizontalAlignment.Left });
        _fileButton.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Localizer.Localize("KeePass-Datei wählen"),
                Filter = Localizer.Localize("KeePass-Datenbank (*.kdbx)|*.kdbx|Alle Dateien (*.*)|*.*")
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "no file chosen".
            if (dlg.ShowDialog(this) != true) return;
            _file = dlg.FileName;
            _fileButton.Content = Path.GetFileName(_file);
            _password?.Focus();
        };

        AddLabel(Localizer.Localize("Master-Passwort der KeePass-Datei"));
        _password = Add(new PasswordBox());

        AddLabel(Localizer.Localize("Schlüsseldatei (nur falls verwendet)"));
        _keyButton = Add(new Button { Content = Localizer.Localize("Keine"), HorizontalAlignment = HorizontalAlignment.Left });
        _keyButton.Click += (_, _) =>
        {
            // The button works as a toggle: a click while a key file is set clears it instead of
            // opening the picker.
            if (_keyFile is not null) { _keyFile = null; _keyButton.Content = Localizer.Localize("Keine"); return; }
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = Localizer.Localize("Schlüsseldatei wählen"), Filter = Localizer.Localize("Alle Dateien (*.*)|*.*") };
            if (dlg.ShowDialog(this) != true) return;
            _keyFile = dlg.FileName;
            _keyButton.Content = Localizer.Format("{0} (Klick entfernt sie)", Path.GetFileName(_keyFile));
        };

        _busy = Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Hidden });
        _busy.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        _ok = AddButtons(Localizer.Localize("Importieren"), OnOk, isDefault: true);
    }

    private async void OnOk(object? sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (_file is null) { ShowError(Localizer.Localize("Bitte zuerst die KeePass-Datei wählen.")); return; }
        // An empty password is accepted when a key file is set, because the database may be
        // protected by the key file alone.
        if (_password.Password.Length == 0 && _keyFile is null)
        { ShowError(Localizer.Localize("Bitte das Passwort der KeePass-Datei eingeben.")); return; }

        // Copies the control values into locals so the background task never touches WPF controls,
        // which belong to the UI thread.
        string file = _file, keyFile = _keyFile!, pw = _password.Password;
        _ok.IsEnabled = false;
        _busy.Visibility = Visibility.Visible;
        try
        {
            // Auf einer Kopie des aktuellen Tresors importieren, damit ein
            // fehlgeschlagener Import den echten Tresor nicht verändert.
            var scratch = new Vault();
            // Copies only Id, Name and Modified of each group, and no entries. The import can
            // therefore link its entries to existing group Ids while the real vault stays
            // untouched until the merge.
            foreach (var g in _vault.Groups)
                scratch.Groups.Add(new Group { Id = g.Id, Name = g.Name, Modified = g.Modified });

            // File reading and decryption run on the thread pool so the window stays responsive
            // while the progress bar is shown.
            var result = await System.Threading.Tasks.Task.Run(() =>
            {
                byte[] data = File.ReadAllBytes(file);
                byte[]? key = keyFile is null ? null : File.ReadAllBytes(keyFile);
                return KdbxImport.Import(scratch, data, pw, key);
            });

            // Adds only groups whose Id is not already in the real vault. Existing groups keep
            // their original objects, and groups created by the import are appended.
            foreach (var g in scratch.Groups)
                if (!_vault.Groups.Exists(x => x.Id == g.Id))
                    _vault.Groups.Add(g);
            _vault.Entries.AddRange(scratch.Entries);
            // Marks the vault as modified only when at least one entry was imported.
            if (result.Imported > 0) _vault.Touch();

            Result = result;
            DialogResult = true;
        }
        catch (KdbxCredentialsException ex)
        {
            ShowError(ex.Message);
            // After wrong credentials, the password is selected so the user can retype it at once.
            _password.Focus();
            _password.SelectAll();
        }
        catch (VaultFormatException ex) { ShowError(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        { ShowError(Localizer.Format("Die Datei konnte nicht gelesen werden: {0}", ex.Message)); }
        finally
        {
            // Runs on every path, success included, so the button and progress bar always return
            // to idle.
            _ok.IsEnabled = true;
            _busy.Visibility = Visibility.Hidden;
        }
    }
}
