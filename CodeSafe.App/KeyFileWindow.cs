/*
 * A dialog for either adding key-file protection to an open vault or, if the vault already uses
 * one, saving a backup copy of the key file or removing the protection. The constructor builds one
 * of two option sets depending on `session.UsesKeyFile`, and later code picks its branch by the
 * same flag. `OnOk` does the work in a fixed order. It first checks the master password against
 * the session, optionally with a hardware challenge. It then creates or reads the key data and
 * saves a checked backup through `SaveBackup`. Only after that does it re-save the vault with
 * `ChangeMasterPassword` and record the paths in `AppSettings`.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;
using Microsoft.Win32;

namespace CodeSafe.App;

/// <summary>
/// Schlüsseldatei-Verwaltung: neue erzeugen oder eine vorhandene verwenden, und eine Sicherungskopie
/// der Datei an einem zweiten Ort ablegen. Geht die einzige Kopie verloren, ist der Tresor verloren.
/// Nutzt der Tresor bereits eine Schlüsseldatei, kann ihr Schutz wieder entfernt werden.
/// </summary>
public sealed class KeyFileWindow : DialogBase
{
    private readonly VaultSession _session;
    private readonly PasswordBox _password;
    private readonly RadioButton? _create;     // null, wenn schon eine Schlüsseldatei genutzt wird
    private readonly RadioButton? _useExisting;
    private readonly RadioButton? _backupOnly; // null, wenn noch keine Schlüsseldatei genutzt wird
    private readonly RadioButton? _remove;
    private readonly CheckBox? _backup;        // null, wenn schon eine Schlüsseldatei genutzt wird
    private readonly TextBlock _status;
    private readonly Button _ok;

    /// <summary>
    /// `remove` only matters when the vault already uses a key file, where it preselects the
    /// removal option; otherwise it is ignored.
    /// </summary>
    public KeyFileWindow(VaultSession session, bool remove = false) : base(Localizer.Localize("Schlüsseldatei"), 540)
    {
        _session = session;

        if (!session.UsesKeyFile)
        {
            Note(Localizer.Localize("Mit einer Schlüsseldatei öffnet sich der Tresor nur mit Master-Passwort UND dieser Datei. ") +
                 Localizer.Localize("Lege sie auf einen USB-Stick, nicht neben den Tresor. Wer nur die Tresor-Datei hat, kommt dann auch mit dem Passwort nicht hinein."));
            Note(Localizer.Localize("Wichtig: Geht die Schlüsseldatei verloren und gibt es keine Kopie, ist der Tresor nicht mehr zu öffnen. ") +
                 Localizer.Localize("Darum legt CodeSafe gleich eine zweite Kopie an einem anderen Ort an."));

            AddLabel(Localizer.Localize("Schlüsseldatei"));
            _create = Add(new RadioButton { Content = Localizer.Localize("Neue Schlüsseldatei erzeugen (empfohlen)"), GroupName = "kf", IsChecked = true });
            _useExisting = Add(new RadioButton { Content = Localizer.Localize("Eine vorhandene Datei verwenden (darf sich nie mehr ändern)"), GroupName = "kf" });
            _backup = Add(new CheckBox { Content = Localizer.Localize("Danach eine Sicherungskopie an einem zweiten Ort speichern"), IsChecked = true, Margin = new Thickness(0, 10, 0, 0) });
        }
        else
        {
            // The shown path comes from the app settings, not from the session, so it can be
            // missing; the localized "unknown" text stands in then.
            var current = AppSettings.Current.LastKeyFilePath ?? Localizer.Localize("(unbekannt)");
            Note(Localizer.Format("Dieser Tresor braucht zum Öffnen Master-Passwort und Schlüsseldatei.\nSchlüsseldatei: {0}", current));

            AddLabel(Localizer.Localize("Was möchtest du tun?"));
            _backupOnly = Add(new RadioButton { Content = Localizer.Localize("Sicherungskopie der Schlüsseldatei speichern"), GroupName = "kf", IsChecked = true });
            // Both options share group "kf", so checking one clears the other; `remove` decides
            // which starts selected.
            _remove = Add(new RadioButton { Content = Localizer.Localize("Schlüsseldatei-Schutz entfernen (nur noch Master-Passwort)"), GroupName = "kf", IsChecked = remove });
        }

        AddLabel(Localizer.Localize("Master-Passwort zur Bestätigung"));
        _password = Add(new PasswordBox());

        // Progress and prompt messages go here, separate from the dialog's `ErrorText` used by
        // `ShowError`.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 13 };
        status.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
        _status = Add(status);

        _ok = AddButtons(Localizer.Localize("Weiter"), OnOk);
        // Every action needs the master password, so the caret starts in that box.
        Loaded += (_, _) => _password.Focus();

        // Adds a wrapped, muted-colour paragraph to the dialog and returns it.
        TextBlock Note(string text)
        {
            var block = Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            block.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
            return block;
        }
    }

    /// <summary>
    /// `Dispatcher.Invoke` lets this be called off the UI thread, as happens when the hardware
    /// challenge reports from inside `Task.Run`.
    /// </summary>
    private void Status(string text) =>
        Dispatcher.Invoke(() => _status.Text = text);

    /// <summary>
    /// Returns the chosen path, or null if the dialog was cancelled; `ShowDialog` yields a nullable
    /// bool, so only `true` counts.
    /// </summary>
    private static string? AskSavePath(Window owner, string title, string fileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = fileName,
            DefaultExt = ".cskey",
            Filter = Localizer.Format("CodeSafe-Schlüsseldatei (*{0})|*{1}|Alle Dateien (*.*)|*.*",
                ".cskey", ".cskey")
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Compares the parent directories of both full paths, ignoring case. For example,
    /// `E:\Keys\a.cskey` and `e:\keys\b.cskey` match, while `E:\Keys\a.cskey` and `F:\Keys\a.cskey`
    /// do not.
    /// </summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(a)),
            Path.GetDirectoryName(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Legt eine geprüfte Kopie der Schlüsseldatei an einem unabhängigen Ort an.</summary>
    private bool SaveBackup(byte[] data, string original)
    {
        // Loops until a copy is written or the user cancels the file dialog. Only a cancel returns
        // false; declining the same-folder warning or a failed copy asks for a new location again.
        while (true)
        {
            var path = AskSavePath(this, Localizer.Localize("Sicherungskopie der Schlüsseldatei speichern (anderer Ort als das Original)"),
                Path.GetFileNameWithoutExtension(original) + Localizer.Localize(" - Kopie") + ".cskey");
            if (path is null) return false;

            if (SameFolder(path, original))
            {
                // `continue` goes back to the save dialog rather than giving up the backup.
                if (!Dialogs.Confirm(this, Localizer.Localize("Die Kopie liegt im selben Ordner wie das Original. Geht der Stick verloren, sind beide weg.\n\nTrotzdem dort speichern?"))) continue; // nochmal wählen
            }

            try
            {
                KeyFile.CopyChecked(data, path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After an I/O or access error the loop offers the save dialog again.
                Dialogs.Error(this, Localizer.Format("Kopie fehlgeschlagen: {0}", ex.Message));
            }
        }
    }

    private async void OnOk(object sender, RoutedEventArgs e)
    {
        // Clears any previous error before a new attempt.
        ErrorText.Visibility = Visibility.Collapsed;
        string password = _password.Password;
        if (password.Length == 0) { ShowError(Localizer.Localize("Bitte das Master-Passwort eingeben.")); return; }

        byte[]? currentKey;
        // The key file currently needed by the session is loaded first, because password
        // verification needs it too; a read error stops here.
        try { currentKey = Dialogs.SessionKeyFile(_session); }
        catch (IOException ex) { ShowError(ex.Message); return; }

        // A slot of 0 means no hardware key. Otherwise the same challenge object is used both for
        // verification and for the later re-save, and its callback shows the touch prompt.
        int slot = _session.HardwareSlot;
        var hw = slot == 0 ? null : new YubiKeyChallenge(slot, () => Status(Localizer.Localize("Bitte jetzt den YubiKey berühren (Knopf blinkt).")));

        // Disabled while the async work runs so a second click cannot start an overlapping change;
        // `finally` turns it back on after every return path and every caught error.
        _ok.IsEnabled = false;
        try
        {
            Status(Localizer.Localize("Prüfe Master-Passwort…"));
            // Verification runs on a worker thread so the window stays responsive. A wrong
            // password ends here with nothing changed.
            if (!await Task.Run(() => _session.VerifyMasterPassword(password, currentKey, hw)))
            {
                ShowError(Localizer.Localize("Das Master-Passwort ist falsch."));
                Status("");
                return;
            }
            Status("");

            if (_session.UsesKeyFile)
            {
                string? current = AppSettings.Current.LastKeyFilePath;

                // Backup-only path: reuses the already loaded key bytes and names the copy after
                // the current key file.
                if (_backupOnly!.IsChecked == true)
                {
                    if (SaveBackup(currentKey!, current!))
                    {
                        MessageBox.Show(this, Localizer.Localize("Die Sicherungskopie ist gespeichert und geprüft."), "CodeSafe",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        // The dialog closes only when a backup was written; a cancelled backup
                        // leaves it open.
                        DialogResult = true;
                    }
                    return;
                }

                if (!Dialogs.Confirm(this, Localizer.Localize("Schlüsseldatei-Schutz wirklich entfernen?\n\nDanach reicht das Master-Passwort") +
                                (slot == 0 ? "" : Localizer.Localize(" (und der YubiKey)")) + Localizer.Localize(" zum Öffnen.")))
                    return;

                Status(Localizer.Localize("Speichere…"));
                // Re-saves the vault with the same password, no key-file identity and the same
                // hardware key, so afterwards only the password (plus hardware key, if any) opens
                // it.
                await Task.Run(() => _session.ChangeMasterPassword(password, keyFileIdentity: null, kdfOverride: null, hardwareKey: hw));

                // Settings are cleared only after the save succeeded; if it throws, the catch
                // below reports it and the remembered key-file path stays.
                AppSettings.Current.LastKeyFilePath = null;
                AppSettings.Save();
                Status("");
                MessageBox.Show(this, Localizer.Localize("Der Schlüsseldatei-Schutz ist entfernt. Die Datei selbst wird nicht mehr gebraucht.\n\n") +
                                       Localizer.Localize("Backups aus der Zeit mit Schlüsseldatei brauchen sie weiterhin. Bewahre sie darum noch auf."),
                    "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                return;
            }

            // ab hier: eine Schlüsseldatei wird verwendet
            byte[] data;
            string path;
            // Creating a new key file: `_create` and `_backup` are only null when the vault
            // already uses a key file, and that case has returned above.
            if (_create!.IsChecked == true)
            {
                var chosen = AskSavePath(this, Localizer.Localize("Neue Schlüsseldatei speichern (am besten auf dem USB-Stick)"),
                    "CodeSafe-Schluessel.cskey");
                if (chosen is null) return;

                // Rejects the vault's own path. Otherwise the delete-and-create below would
                // overwrite the vault with key data.
                if (string.Equals(Path.GetFullPath(chosen), _session.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    ShowError(Localizer.Localize("Bitte einen anderen Dateinamen wählen, nicht den Tresor selbst."));
                    return;
                }
                if (SameFolder(chosen, _session.FilePath) &&
                    !Dialogs.Confirm(this, Localizer.Localize("Die Schlüsseldatei liegt im selben Ordner wie der Tresor. So schützt sie kaum, wer beides kopiert, hat alles.\n\nTrotzdem dort speichern?")))
                    return;

                try
                {
                    // The save dialog may return an existing file; it is removed before
                    // `KeyFile.CreateNew` writes fresh key data there and returns those bytes.
                    if (File.Exists(chosen)) File.Delete(chosen);
                    data = KeyFile.CreateNew(chosen);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ShowError(Localizer.Format("Schlüsseldatei konnte nicht gespeichert werden: {0}", ex.Message));
                    return;
                }
                path = chosen;
            }
            else
            {
                // Any existing file may serve as the key. Its full contents become the key data,
                // which is why the wording warns it must never change.
                var open = new OpenFileDialog { Title = Localizer.Localize("Datei als Schlüsseldatei wählen"), Filter = Localizer.Localize("Alle Dateien (*.*)|*.*") };
                if (open.ShowDialog(this) != true) return;
                path = open.FileName;

                if (string.Equals(Path.GetFullPath(path), _session.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    ShowError(Localizer.Localize("Der Tresor selbst kann nicht seine eigene Schlüsseldatei sein."));
                    return;
                }
                try { data = File.ReadAllBytes(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ShowError(ex.Message);
                    return;
                }
                // Files under 32 bytes are refused. A 20-byte file stops here; a 32-byte file
                // passes.
                if (data.Length < 32)
                {
                    ShowError(Localizer.Localize("Die Datei ist zu klein (mindestens 32 Byte). Lass besser CodeSafe eine neue erzeugen."));
                    return;
                }
            }

            // The backup comes before the vault is changed. If the user cancels it, the vault
            // still opens as before; a newly created key file stays on disk, so its path is named
            // for deletion.
            if (_backup!.IsChecked == true && !SaveBackup(data, path))
            {
                string undo = Localizer.Localize("Ohne Sicherungskopie wurde nichts geändert. Der Tresor öffnet sich wie bisher.");
                ShowError(undo + (_create!.IsChecked == true ? Localizer.Format("\nDie erzeugte Datei kannst du löschen: {0}", path) : ""));
                return;
            }

            Status(Localizer.Localize("Sichere den Tresor mit der Schlüsseldatei…"));
            // Re-encrypts the vault under the same password combined with the key data and
            // hardware key.
            await Task.Run(() => _session.ChangeMasterPassword(password, data, kdfOverride: null, hardwareKey: hw));

            // Both paths are stored only after the save succeeded, so a later start can offer this
            // vault and key file.
            AppSettings.Current.LastVaultPath = _session.FilePath;
            AppSettings.Current.LastKeyFilePath = path;
            AppSettings.Save();

            Status("");
            MessageBox.Show(this, Localizer.Format("Fertig. Ab jetzt braucht es zum Öffnen Master-Passwort und Schlüsseldatei.\n\nSchlüsseldatei: {0}\n\n", path) +
                                  Localizer.Localize("Auf einem anderen PC wählst du im Startfenster «Schlüsseldatei verwenden…».\n") +
                                  Localizer.Localize("Ältere Backups im Backup-Ordner öffnen sich weiterhin ohne Schlüsseldatei."),
                "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (YubiKeyException ex) { ShowError(ex.Message); Status(""); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultConflictException)
        {
            ShowError(Localizer.Format("Speichern fehlgeschlagen, der Tresor ist unverändert: {0}", ex.Message));
            Status("");
        }
        finally
        {
            _ok.IsEnabled = true;
        }
    }
}
