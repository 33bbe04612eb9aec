using System.IO;
using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;
using Microsoft.Win32;

namespace CodeSafe.App;

/// <summary>
/// Legt einen neuen Tresor an: Name, Speicherort, Master-Passwort (zweimal, mit Stärke) und die
/// Bestätigung, dass ohne Passwort niemand mehr an die Daten kommt. Danach öffnet das Hauptfenster.
/// </summary>
public sealed class NewVaultWindow : DialogBase
{
    public TextBox VaultName { get; } = new();
    public TextBox Location { get; } = new();
    public PasswordBox Password1 { get; } = new();
    public PasswordBox Password2 { get; } = new();
    public CheckBox Understood { get; } = new();

    private readonly TextBlock _strength;
    private readonly ProgressBar _busy;
    private readonly Button _ok;

    private static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CodeSafe");

    public NewVaultWindow() : base(Localizer.Localize("Neuer Tresor"), 520)
    {
        AddLabel(Localizer.Localize("Name des Tresors"));
        Add(VaultName);

        AddLabel(Localizer.Localize("Speicherort"));
        var saveAs = new Button { Content = Localizer.Localize("Speichern unter…"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
        saveAs.Click += (_, _) => ChooseLocation();
        DockPanel.SetDock(saveAs, Dock.Right);
        Add(new DockPanel { Children = { saveAs, Location } });
        // Until a location is chosen or typed, it follows the name: Documents\CodeSafe\<name>.codesafe.
        string auto = "";
        VaultName.TextChanged += (_, _) =>
        {
            if (Location.Text != auto) return;
            var name = VaultName.Text.Trim();
            Location.Text = auto = name.Length == 0 ? "" : Path.Combine(DefaultFolder, Attachment.CleanName(name) + ".codesafe");
        };

        AddLabel(Localizer.Localize("Master-Passwort"));
        Add(Password1);
        _strength = Add(new TextBlock { Margin = new Thickness(0, 4, 0, 0), FontSize = 13 });
        Password1.PasswordChanged += (_, _) => Strength.Show(_strength, Password1.Password);

        AddLabel(Localizer.Localize("Master-Passwort wiederholen"));
        Add(Password2);

        var note = Add(new TextBlock
        {
            Text = Localizer.Localize("Das Master-Passwort lässt sich nicht zurücksetzen. Schreib es auf und bewahre es sicher auf."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 6)
        });
        note.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
        Understood.Content = new TextBlock
        {
            Text = Localizer.Localize("Ich habe verstanden: Ohne Master-Passwort kommt niemand an die Daten, auch CodeSafe nicht."),
            TextWrapping = TextWrapping.Wrap
        };
        Add(Understood);

        _busy = Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Hidden });
        _busy.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        _ok = AddButtons(Localizer.Localize("Tresor anlegen"), OnCreate);
        Loaded += (_, _) => VaultName.Focus();
    }

    private void ChooseLocation()
    {
        var current = Location.Text.Trim();
        var folder = current.Length > 0 ? Path.GetDirectoryName(current) : null;
        var dlg = new SaveFileDialog
        {
            Title = Localizer.Localize("Neuen Tresor speichern"),
            FileName = current.Length > 0 ? Path.GetFileName(current) : Attachment.CleanName(VaultName.Text.Trim()) + ".codesafe",
            // The default folder may not exist yet; it is created on «Tresor anlegen».
            InitialDirectory = Directory.Exists(folder) ? folder
                             : Directory.Exists(DefaultFolder) ? DefaultFolder
                             : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            DefaultExt = ".codesafe",
            Filter = Localizer.Localize("CodeSafe-Tresor (*.codesafe)|*.codesafe|Alle Dateien (*.*)|*.*")
        };
        if (dlg.ShowDialog(this) == true) Location.Text = dlg.FileName;
    }

    /// <summary>
    /// Reports true (DialogResult) once the main window is open and is the application's main window;
    /// the start window that showed this dialog then closes itself.
    /// </summary>
    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string name = VaultName.Text.Trim(), location = Location.Text.Trim(), password = Password1.Password;
        if (name.Length == 0) { ShowError(Localizer.Localize("Bitte einen Namen für den Tresor eingeben.")); return; }
        if (location.Length == 0) { ShowError(Localizer.Localize("Bitte einen Speicherort wählen.")); return; }
        if (password.Length == 0) { ShowError(Localizer.Localize("Bitte ein Master-Passwort eingeben.")); return; }
        if (password != Password2.Password) { ShowError(Localizer.Localize("Die beiden Passwörter stimmen nicht überein.")); return; }
        if (Understood.IsChecked != true) { ShowError(Localizer.Localize("Bitte bestätige, dass du den Hinweis zum Master-Passwort verstanden hast.")); return; }
        if (!location.EndsWith(".codesafe", StringComparison.OrdinalIgnoreCase)) location += ".codesafe";
        // A new vault never replaces a file that is already there.
        if (File.Exists(location)) { ShowError(Localizer.Localize("Dort liegt schon eine Datei. Bitte einen anderen Namen oder Ort wählen.")); return; }

        AppSettings.Current.DisclaimerAccepted = DateTimeOffset.Now.ToString("o");
        _ok.IsEnabled = false;
        _busy.Visibility = Visibility.Visible;
        try
        {
            // The key derivation takes a moment, so it runs off the UI thread.
            var session = await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(location))!);
                return VaultSession.Create(location, password, null, KdfParameters.Default, name);
            });
            AppSettings.Current.LastVaultPath = session.FilePath;
            // The new vault has no key file, so one remembered for another vault must not be offered at the next start.
            AppSettings.Current.LastKeyFilePath = null;
            AppSettings.Save();

            var main = new MainWindow(session, 0);
            Application.Current.MainWindow = main;
            main.Show();
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowError(Localizer.Format("Der Tresor konnte nicht angelegt werden: {0}", ex.Message));
        }
        finally
        {
            _ok.IsEnabled = true;
            _busy.Visibility = Visibility.Hidden;
        }
    }
}
