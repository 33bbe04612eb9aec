/*
 * Adds or removes YubiKey challenge-response protection on the open vault. What the window builds
 * depends on session.HardwareSlot. At 0 it offers three ways to set up slot 2: program a new
 * secret, use an existing slot configuration, or enter a saved backup secret. Any other value
 * offers only removal. OnOk first checks the master password, using the current YubiKey challenge
 * if one is active. It then either re-saves the vault without a challenge, or prepares the key and
 * re-saves the vault with a slot-2 challenge. Long steps run on the thread pool, and Status
 * marshals their progress text back to the UI thread.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// YubiKey koppeln oder entkoppeln (Challenge-Response auf Slot 2).
/// </summary>
public sealed class YubiKeyWindow : DialogBase
{
    private readonly VaultSession _session;
    private readonly PasswordBox _password;
    /// <summary>
    /// These fields, together with _backupSecret and _touch, are assigned only when no hardware
    /// slot is active. OnOk reads them only after the removal branch has returned.
    /// </summary>
    private readonly RadioButton _new, _existing, _backup;
    private readonly TextBox _backupSecret;
    private readonly CheckBox _touch;
    private readonly TextBlock _status;
    private readonly Button _ok;

    public YubiKeyWindow(VaultSession session) : base("YubiKey", 520)
    {
        _session = session;
        // A slot number of 0 means the vault has no YubiKey protection, and the window is built
        // for setup.
        int active = session.HardwareSlot;

        TextBlock Note(string text)
        {
            var t = Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            t.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
            return t;
        }

        if (active == 0)
        {
            Note(Localizer.Localize("Mit einem YubiKey öffnet sich der Tresor nur, wenn der Schlüssel steckt. Das Master-Passwort allein reicht dann nicht mehr. ") +
                 Localizer.Localize("Verwendet wird «Challenge-Response (HMAC-SHA1)» auf Slot 2 (YubiKey 5, wie bei KeePassXC)."));
            Note(Localizer.Localize("Wichtig: Geht der YubiKey verloren und gibt es keinen zweiten mit demselben Geheimnis, ist der Tresor nicht mehr zu öffnen."));

            AddLabel(Localizer.Localize("Einrichtung"));
            _new = Add(new RadioButton { Content = Localizer.Localize("Slot 2 neu einrichten (überschreibt, was auf Slot 2 ist)"), GroupName = "yk", IsChecked = true });
            _existing = Add(new RadioButton { Content = Localizer.Localize("Slot 2 ist schon für Challenge-Response eingerichtet: so verwenden"), GroupName = "yk" });
            _backup = Add(new RadioButton { Content = Localizer.Localize("Mit einem gespeicherten Geheimnis einrichten (zweiter YubiKey)"), GroupName = "yk" });
            _backupSecret = Add(new TextBox { Visibility = Visibility.Collapsed, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                               Margin = new Thickness(20, 6, 0, 0) });
            _backup.Checked += (_, _) => _backupSecret.Visibility = Visibility.Visible;
            _backup.Unchecked += (_, _) => _backupSecret.Visibility = Visibility.Collapsed;
            _touch = Add(new CheckBox { Content = Localizer.Localize("Zum Entsperren den YubiKey berühren müssen (empfohlen)"), IsChecked = true, Margin = new Thickness(0, 10, 0, 0) });
            // The existing choice does not reprogram the key, so the touch setting cannot apply
            // and is disabled.
            _existing.Checked += (_, _) => _touch.IsEnabled = false;
            _existing.Unchecked += (_, _) => _touch.IsEnabled = true;
        }
        else
        {
            Note(Localizer.Format("Dieser Tresor ist mit einem YubiKey gesichert (Slot {0}). Zum Öffnen braucht es Master-Passwort und YubiKey.", active));
            Note(Localizer.Localize("Du kannst den Schutz hier entfernen. Danach reicht wieder das Master-Passwort (und die Schlüsseldatei, falls verwendet)."));
        }

        AddLabel(Localizer.Localize("Master-Passwort zur Bestätigung"));
        _password = Add(new PasswordBox());

        var inspect = Add(new Button { Content = Localizer.Localize("YubiKey prüfen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) });
        _status = Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 13 });
        inspect.Click += (_, _) => Inspect();

        _ok = AddButtons(active == 0 ? Localizer.Localize("Einrichten") : Localizer.Localize("YubiKey-Schutz entfernen"), OnOk, isDefault: true);
        Loaded += (_, _) => _password.Focus();
    }

    private void Inspect()
    {
        try
        {
            // Only YubiKeyException is caught. The status text turns green with serial, firmware
            // and slot usage, or red with the error.
            var info = YubiKeys.Inspect();
            _status.SetResourceReference(TextBlock.ForegroundProperty, "GoodBrush");
            _status.Text = Localizer.Format("YubiKey gefunden: Seriennummer {0}, Firmware {1}. Slot 1: {2}, Slot 2: {3}.",
                info.Serial, info.Version, info.Slot1Used ? Localizer.Localize("belegt") : Localizer.Localize("leer"), info.Slot2Used ? Localizer.Localize("belegt") : Localizer.Localize("leer"));
        }
        catch (YubiKeyException ex)
        {
            _status.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            _status.Text = ex.Message;
        }
    }

    private void Status(string text)
    {
        // Dispatcher.Invoke is needed because the touch prompt callbacks fire while the challenge
        // runs inside Task.Run, off the UI thread.
        Dispatcher.Invoke(() =>
        {
            _status.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
            _status.Text = text;
        });
    }

    private async void OnOk(object? sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string pw = _password.Password;
        if (pw.Length == 0) { ShowError(Localizer.Localize("Bitte das Master-Passwort eingeben.")); return; }

        byte[]? keyFile;
        // Loads the key file the session uses, so the password check and the re-save use the same
        // credentials. A read failure stops here before anything changes.
        try { keyFile = Dialogs.SessionKeyFile(_session); }
        catch (IOException ex) { ShowError(ex.Message); return; }

        int active = _session.HardwareSlot;

        _ok.IsEnabled = false;
        try
        {
            // When protection is active, verifying the password also needs the YubiKey response,
            // so a challenge for the current slot is passed in. It shows a touch prompt through
            // Status.
            var current = active == 0 ? null : new YubiKeyChallenge(active, () => Status(Localizer.Localize("Bitte jetzt den YubiKey berühren (Knopf blinkt).")));
            Status(Localizer.Localize("Prüfe Master-Passwort…"));
            bool ok = await System.Threading.Tasks.Task.Run(() => _session.VerifyMasterPassword(pw, keyFile, current));
            if (!ok) { ShowError(Localizer.Localize("Das Master-Passwort ist falsch.")); _status.Text = ""; return; }

            if (active != 0)
            {
                if (!Dialogs.Confirm(this, Localizer.Localize("YubiKey-Schutz wirklich entfernen?"))) { _status.Text = ""; return; }
                // Re-saving without a challenge argument is the step that removes the hardware
                // requirement. The password and key file are unchanged.
                await System.Threading.Tasks.Task.Run(() => _session.ChangeMasterPassword(pw, keyFile));
                MessageBox.Show(this, Localizer.Localize("Der YubiKey-Schutz ist entfernt. Der Tresor öffnet sich wieder mit dem Master-Passwort allein."),
                                "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                return;
            }

            byte[]? secret;
            if (_backup.IsChecked == true)
            {
                // Must parse to a 40-hex-character secret. Otherwise setup stops before the
                // YubiKey is touched.
                secret = YubiKeys.Parse(_backupSecret.Text);
                if (secret is null) { ShowError(Localizer.Localize("Das Geheimnis muss 40 Hex-Zeichen haben (z. B. 1A2B3C4D …).")); _status.Text = ""; return; }
            }
            else
            {
                // The existing choice yields null, meaning slot 2 is used as already programmed
                // and is not written.
                secret = _new.IsChecked == true ? YubiKeys.NewSecret() : null;
            }

            if (secret is not null)
            {
                // Reads the slot usage before writing, so the overwrite warning below can tell
                // whether slot 2 already holds something.
                var info = YubiKeys.Inspect();
                // For a new secret, the backup copy is shown before any write. Cancelling leaves
                // both the key and the vault as they were.
                if (_new.IsChecked == true && !BackupWindow.Show(this, secret))
                {
                    _status.Text = Localizer.Localize("Abgebrochen. YubiKey und Tresor sind unverändert.");
                    return;
                }
                if (info.Slot2Used && !Dialogs.Confirm(this, Localizer.Localize("Slot 2 auf diesem YubiKey ist schon belegt. Überschreiben?\n\n") +
                    Localizer.Localize("Was bisher auf Slot 2 war, geht verloren (zum Beispiel ein Zugang für KeePassXC oder Windows)."))) { _status.Text = ""; return; }

                Status(Localizer.Localize("Richte YubiKey ein…"));
                bool touch = _touch.IsChecked == true;
                // Writes the secret to slot 2 off the UI thread, with the touch requirement chosen
                // in the dialog.
                await System.Threading.Tasks.Task.Run(() => YubiKeys.ProgramSlot2(secret, touch));
            }

            Status(Localizer.Localize("Sichere den Tresor mit dem YubiKey…"));
            // The vault is re-saved with a slot-2 challenge in every setup path. This runs only
            // after the key is programmed, so the new response matches the stored secret.
            await System.Threading.Tasks.Task.Run(() => _session.ChangeMasterPassword(pw, keyFile, null,
                new YubiKeyChallenge(2, () => Status(Localizer.Localize("Bitte jetzt den YubiKey berühren (Knopf blinkt).")))));

            MessageBox.Show(this, Localizer.Localize("Fertig. Ab jetzt braucht es zum Öffnen Master-Passwort und YubiKey.\n\n") +
                Localizer.Localize("Ältere Backups im Backup-Ordner öffnen sich weiterhin ohne YubiKey."),
                "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (YubiKeyException ex)
        {
            ShowError(ex.Message);
            _status.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultConflictException)
        {
            // Speichern fehlgeschlagen: der Tresor bleibt unverändert.
            ShowError(Localizer.Format("Speichern fehlgeschlagen, der Tresor ist unverändert: {0}", ex.Message));
            // Clears the progress text so only the error remains visible.
            _status.Text = "";
        }
        finally
        {
            // Re-enables the button on every path, including after success and cancelled
            // confirmations.
            _ok.IsEnabled = true;
        }
    }
}

/// <summary>
/// Zeigt das Geheimnis, damit der Kunde einen zweiten YubiKey mit demselben
/// Geheimnis einrichten kann.
/// </summary>
public sealed class BackupWindow : DialogBase
{
    /// <summary>
    /// Shows a freshly generated secret once so that a second YubiKey can be programmed with it.
    /// The private constructor means the only entry point is Show.
    /// </summary>
    private BackupWindow(byte[] secret) : base(Localizer.Localize("Geheimnis für einen zweiten YubiKey"), 520)
    {
        Add(new TextBlock
        {
            Text = Localizer.Localize("Schreibe dieses Geheimnis auf Papier und bewahre es sicher auf (zum Beispiel beim Notfallblatt). ") +
                   Localizer.Localize("Damit kannst du einen zweiten YubiKey einrichten, falls der erste verloren geht. CodeSafe zeigt es nur jetzt an."),
            TextWrapping = TextWrapping.Wrap
        }).SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");

        Add(new TextBox
        {
            Text = YubiKeys.Format(secret),
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 18,
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center
        });

        var confirm = Add(new CheckBox
        {
            Content = Localizer.Localize("Ich habe das Geheimnis sicher notiert"),
            Margin = new Thickness(0, 14, 0, 0)
        });

        var ok = AddButtons(Localizer.Localize("Weiter"), (_, _) => DialogResult = true, isDefault: true);
        // Continue stays disabled until the checkbox is ticked and is disabled again if it is
        // unticked, which forces an explicit confirmation.
        ok.IsEnabled = false;
        confirm.Checked += (_, _) => ok.IsEnabled = true;
        confirm.Unchecked += (_, _) => ok.IsEnabled = false;
    }

    /// <summary>
    /// Returns true only when Continue set DialogResult. Closing the window any other way returns
    /// false, and YubiKeyWindow treats that as a cancel.
    /// </summary>
    public static bool Show(Window owner, byte[] secret)
        => new BackupWindow(secret) { Owner = owner }.ShowDialog() == true;
}
