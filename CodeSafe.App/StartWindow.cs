using System.IO;
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;
using Microsoft.Win32;

namespace CodeSafe.App;

/// <summary>
/// Das erste Fenster: Tresor-Datei, Master-Passwort und (falls verwendet) Schlüsseldatei; verlangt der
/// Tresor einen YubiKey, wird er gefragt. Geöffnet übernimmt das Hauptfenster.
/// </summary>
public sealed class StartWindow : DialogBase
{
    public TextBox VaultPath { get; } = new();

    private readonly PasswordBox _password = new();
    private readonly Button _keyButton;
    private readonly TextBlock _status;
    private readonly Button _open;
    // Failed tries count for the file they were made on; MainWindow journals them after the unlock.
    private string? _failedPath;
    private int _failedTries;

    public StartWindow(string? path) : base("CodeSafe", 480)
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var logo = Add(new Image { Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) });
        logo.SetResourceReference(Image.SourceProperty, "LogoClaim");

        AddLabel(Localizer.Localize("Tresor-Datei"));
        VaultPath.Text = path ?? "";
        var browse = new Button { Content = Localizer.Localize("Durchsuchen…"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
        browse.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = Localizer.Localize("Tresor öffnen"),
                Filter = Localizer.Localize("CodeSafe-Tresor (*.codesafe)|*.codesafe|Alle Dateien (*.*)|*.*")
            };
            // A cancelled picker keeps the path that was there.
            if (dlg.ShowDialog(this) != true) return;
            VaultPath.Text = dlg.FileName;
            _password.Focus();
        };
        DockPanel.SetDock(browse, Dock.Right);
        Add(new DockPanel { Children = { browse, VaultPath } });

        AddLabel(Localizer.Localize("Master-Passwort"));
        Add(_password);

        AddLabel(Localizer.Localize("Schlüsseldatei (nur falls verwendet)"));
        _keyButton = Add(new Button { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2) });
        _keyButton.Click += (_, _) =>
        {
            // The same button toggles: with a key file set, a click forgets it instead of opening the picker.
            if (AppSettings.Current.LastKeyFilePath is null)
            {
                var dlg = new OpenFileDialog { Title = Localizer.Localize("Schlüsseldatei wählen"), Filter = Localizer.Localize("Alle Dateien (*.*)|*.*") };
                if (dlg.ShowDialog(this) != true) return;
                AppSettings.Current.LastKeyFilePath = dlg.FileName;
            }
            else
                AppSettings.Current.LastKeyFilePath = null;
            AppSettings.Save();
            ShowKeyFile();
        };
        ShowKeyFile();

        _status = Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 13 });
        _status.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");

        var create = Add(new Button { Content = Localizer.Localize("Neuer Tresor…"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(8, 2, 8, 2) });
        // NewVaultWindow makes its main window the application's main window before it reports
        // true, so closing this window then does not end the program.
        create.Click += (_, _) =>
        {
            if (new NewVaultWindow { Owner = this }.ShowDialog() == true) Close();
        };

        // Shown with Show, not ShowDialog, so a cancel button could not close the window; Enter still opens.
        _open = AddButtons(Localizer.Localize("Öffnen"), OnOpen, isDefault: false);
        _open.IsDefault = true;
        Loaded += (_, _) => { if (VaultPath.Text.Length > 0) _password.Focus(); else VaultPath.Focus(); };
    }

    private void ShowKeyFile()
    {
        var key = AppSettings.Current.LastKeyFilePath;
        _keyButton.Content = key is null ? Localizer.Localize("Schlüsseldatei verwenden…")
                                         : Localizer.Format("{0} (Klick entfernt sie)", Path.GetFileName(key));
        _keyButton.ToolTip = key;
    }

    /// <summary>Called from the YubiKey's touch notice on a worker thread, hence the Dispatcher.</summary>
    private void Status(string text) => Dispatcher.Invoke(() => _status.Text = text);

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string path = VaultPath.Text.Trim(), password = _password.Password;
        var keyPath = AppSettings.Current.LastKeyFilePath;
        if (path.Length == 0 || !File.Exists(path)) { ShowError(Localizer.Localize("Die Tresor-Datei wurde nicht gefunden.")); return; }
        if (password.Length == 0) { ShowError(Localizer.Localize("Bitte das Master-Passwort eingeben.")); return; }
        if (keyPath is not null && !File.Exists(keyPath))
        {
            ShowError(Localizer.Localize("Die Schlüsseldatei wurde nicht gefunden") + Localizer.Format(": {0}. Ist der USB-Stick eingesteckt?", keyPath));
            return;
        }

        var holder = VaultLock.OtherHolder(path);
        if (holder is not null && !Dialogs.Confirm(this, Localizer.Format(
                "Dieser Tresor ist gerade auf {0} von {1} geöffnet (seit {2}).\n\nTrotzdem öffnen? Beim Speichern werden die Änderungen beider Seiten zusammengeführt.",
                holder.Machine, holder.User, holder.Since.ToLocalTime().ToString("g"))))
            return;

        _open.IsEnabled = false;
        try
        {
            VaultSession session;
            try { session = await OpenAsync(path, password, keyPath, null); }
            catch (HardwareKeyRequiredException ex)
            {
                // The header names a YubiKey slot: the same open again, now with the key.
                Status(Localizer.Format("Dieser Tresor braucht den YubiKey (Slot {0}). Bitte einstecken.", ex.Slot));
                var key = new YubiKeyChallenge(ex.Slot, () => Status(Localizer.Localize("Bitte jetzt den YubiKey berühren (Knopf blinkt).")));
                session = await OpenAsync(path, password, keyPath, key);
            }
            int tries = string.Equals(path, _failedPath, StringComparison.OrdinalIgnoreCase) ? _failedTries : 0;

            AppSettings.Current.LastVaultPath = session.FilePath;
            AppSettings.Save();
            var main = new MainWindow(session, tries);
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (WrongPasswordException ex)
        {
            FailedUnlocks.Record(path);
            _failedTries = string.Equals(path, _failedPath, StringComparison.OrdinalIgnoreCase) ? _failedTries + 1 : 1;
            _failedPath = path;
            ShowError(ex.Message);
            _password.Focus();
            _password.SelectAll();
        }
        catch (YubiKeyException ex) { ShowError(ex.Message); }
        // A key answering other than 20 bytes is refused before its answer is used.
        catch (Exception ex) when (ex is VaultFormatException or System.Security.Cryptography.CryptographicException) { ShowError(ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ShowError(Localizer.Format("Die Datei konnte nicht gelesen werden: {0}", ex.Message)); }
        finally
        {
            _open.IsEnabled = true;
            _status.Text = "";
        }
    }

    /// <summary>Reading, key derivation and the YubiKey run off the UI thread.</summary>
    private static Task<VaultSession> OpenAsync(string path, string password, string? keyPath, IChallengeResponseKey? hardwareKey) =>
        Task.Run(() => VaultSession.Open(path, password, keyPath is null ? null : File.ReadAllBytes(keyPath), hardwareKey));
}
