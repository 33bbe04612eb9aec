/*
 * Produces the help screenshots. Run fixes the user and machine names used by journal entries,
 * turns off failed-unlock tracking, and creates a temporary folder. It then runs Pass once in
 * German into outDir and once in English into its "en" subfolder. Each pass builds a demo vault
 * with FillDemo, opens the real windows on it while showing invented paths, selects navigation
 * items and entries, and saves windows and the menu as double-resolution PNGs through Shot and
 * ShotElement. The static fields _out, _tempDir and _en are set by Run and Pass and read by D and
 * the capture code, so the passes must run one after another.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// Erzeugt die Hilfebilder: legt einen Beispiel-Tresor mit erfundenen Einträgen an, öffnet jeden
/// Dialog und fotografiert ihn als PNG-Datei.
/// </summary>
public static class HelpShots
{
    /// <summary>
    /// As an async void method it cannot be awaited by its caller, so every failure is caught here;
    /// an error writes FEHLER.txt and shuts the application down with exit code 1.
    /// </summary>
    public static async void Run(string outDir)
    {
        try
        {
            JournalEntry.UserOverride = () => "anna";
            JournalEntry.MachineOverride = () => "PC-BUERO";
            // Während der Aufnahmen abgeschaltet: die Datei ist für die Bilder ohnehin ein Wegwerfbeispiel.
            FailedUnlocks.Disabled = true;
            // The first eight hex digits of a new GUID give each run its own folder name.
            _tempDir = Path.Combine(Path.GetTempPath(), "CodeSafe-Hilfebilder-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(_tempDir);
            // Je Sprache ein eigener Ordner mit denselben Dateinamen – deshalb zweimal ein kompletter Durchlauf.
            var mainWindow = await Pass(outDir, "de", last: false);
            // The German pass's main window is passed on, so the English pass hides it before
            // showing its own and closes both at the end.
            await Pass(Path.Combine(outDir, "en"), "en", last: true, previous: mainWindow);
        }
        catch (Exception ex)
        {
            try
            {
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "FEHLER.txt"), ex.ToString());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            System.Windows.Application.Current.Shutdown(1);
        }
        finally
        {
            // The length check skips deletion when the failure came before the folder name was
            // set.
            try { if (_tempDir.Length > 0) Directory.Delete(_tempDir, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Runs one language pass and returns its main window so the next pass can hide or close it.
    /// </summary>
    static async Task<Window> Pass(string outDir, string lang, bool last, Window previous = null)
    {
        // These fields must be set before any call to D or any capture, since those read them.
        _out = outDir;
        _en = lang == "en";
        Directory.CreateDirectory(_out);

        // Language and dark theme are applied before any window is created, so the windows start
        // with those strings and colours.
        Localizer.Set(lang);
        ThemeManager.Apply("Dunkel");

        // Angezeigter Pfad: der echte Beispiel-Tresor liegt in %TEMP%.
        var demoPath = D(@"C:\Users\anna\Documents\CodeSafe\Familie.codesafe",
                         @"C:\Users\anna\Documents\CodeSafe\Family.codesafe");
        var name = D("Familie", "Family");

        // Beispiel-Tresor mit fertigen Einträgen erzeugen
        var demoDir = Path.Combine(_tempDir, lang);
        Directory.CreateDirectory(demoDir);
        // The vault is created in the temp folder under the localized vault name, with a fixed
        // password and the minimum KDF memory and pass counts.
        var session = VaultSession.Create(Path.Combine(demoDir, name + ".codesafe"), "demo", null, new(KdfParameters.MinMemoryKiB, KdfParameters.MinPasses), name);
        FillDemo(session.Vault);
        session.Save(false);

        // Start-Fenster
        var start = new StartWindow(session.FilePath);
        Place(start);
        // The text box then shows the invented documents path instead of the real temp path.
        start.VaultPath.Text = demoPath;
        start.Show();
        await Shot(start, "start");
        start.Hide();

        // Neuen Tresor anlegen
        var nv = new NewVaultWindow();
        Place(nv);
        nv.Show();
        nv.VaultName.Text = name;
        nv.Location.Text = demoPath;
        nv.Password1.Password = D("Sonnen-Blume-Velo-42", "Sunny-Flower-Bike-42");
        // Both password boxes get the same value, as a user would type it twice.
        nv.Password2.Password = nv.Password1.Password;
        nv.Understood.IsChecked = true;
        await Shot(nv, "neuer-tresor");
        nv.Close();

        // Das Hauptfenster des vorigen Durchlaufs ausblenden.
        previous?.Hide();

        // Tresor öffnen
        var main = new MainWindow(session, 0);
        Place(main);
        main.Width = 1280; main.Height = 800;
        main.Show();
        System.Windows.Application.Current.MainWindow = main;
        await Idle();
        // The status line is overwritten with a fixed time so both languages show the same stamp.
        main.Status.Text = D("Gespeichert 08:15:02", "Saved 08:15:02");

        var entryTitle = D("E-Banking", "Online banking");
        // SelectEntry leaves the selection empty when no title matches, so the shot then shows no
        // entry.
        SelectEntry(main, entryTitle);
        await Shot(main, "hauptfenster");

        // SelectNav throws when no navigation item matches, which ends the whole run through the
        // catch in Run.
        SelectNav(main, "tag", "Bank");
        SelectEntry(main, entryTitle);
        await Shot(main, "tags");

        SelectNav(main, "all");
        main.Search.Text = "mail";
        // Idle gives the list time to follow the search text before the entry is picked from it.
        await Idle();
        SelectEntry(main, D("Mail privat", "Personal mail"));
        await Shot(main, "suche");
        // Clearing the search text lets the following selections see the full list again.
        main.Search.Text = "";

        // Eintrag mit Zwei-Faktor-Code
        SelectNav(main, "all");
        SelectEntry(main, D("Krankenkasse", "Health insurance"));
        await Shot(main, "zwei-faktor");

        // Zusatzmenü
        main.MoreButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var menu = main.MoreButton.ContextMenu;
        await Idle();
        await ShotElement(menu, "menue");

        // The menu is closed before the dialogs open.
        menu.IsOpen = false;

        // Dialog places, shows, captures and closes each window in turn; each is owned by the main
        // window.
        await Dialog(new GeneratorWindow(false) { Owner = main }, "generator");
        await Dialog(new SettingsWindow(session, () => true) { Owner = main }, "einstellungen");
        await Dialog(new TagManagerWindow(session.Vault, _ => false, _ => false) { Owner = main }, "tags-verwalten");
        await Dialog(new JournalWindow(session.Vault) { Owner = main }, "journal");
        await Dialog(new KeyFileWindow(session, false) { Owner = main }, "schluesseldatei");
        await Dialog(new KdbxImportWindow(session.Vault) { Owner = main }, "keepass-import");
        await Dialog(new TotpWindow("") { Owner = main }, "zwei-faktor-einrichten");

        // Zum Abschluss das Hauptfenster einmal im hellen Aussehen.
        ThemeManager.Apply("Hell");
        // The light theme is used for this one shot and then switched back to dark.
        SelectNav(main, "all");
        SelectEntry(main, entryTitle);
        await Shot(main, "hauptfenster-hell");
        ThemeManager.Apply("Dunkel");

        // Only the last pass writes the done marker and closes the windows.
        if (last)
        {
            // _out is outDir/en in the last pass, so the marker lands in outDir itself.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(_out)!, "FERTIG.txt"),
                              $"Hilfe-Bilder (Deutsch und Englisch) erstellt am {DateTime.Now:dd.MM.yyyy HH:mm}. Diesen Ordner kann Claude jetzt abholen.");
            previous?.Close();
            main.Close();
        }
        return main;
    }

    /// <summary>
    /// _tempDir stays empty until Run sets it, and Run's cleanup relies on that.
    /// </summary>
    static string _out = "", _tempDir = "";
    static bool _en;

    /// <summary>
    /// Returns the English text during the English pass and the German text otherwise.
    /// </summary>
    static string D(string de, string en) => _en ? en : de;

    /// <summary>
    /// Every captured window opens at 40,40, is not activated and has no taskbar button, so
    /// captures do not take focus.
    /// </summary>
    static void Place(Window w)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = 40;
        w.Top = 40;
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
    }

    static async Task Dialog(Window w, string name)
    {
        Place(w);
        w.Show();
        await Shot(w, name);
        w.Close();
    }

    /// <summary>Wählt in der Navigation den ersten passenden Eintrag aus.</summary>
    static void SelectNav(MainWindow main, string kind, string? tag = null) =>
        main.NavList.SelectedItem = main.NavList.ItemsSource.Cast<NavItem>().First(i => i.Kind == kind && (tag is null || i.TagName == tag));

    /// <summary>
    /// Picks the first entry whose title matches exactly, or null when none does.
    /// </summary>
    static void SelectEntry(MainWindow main, string title) =>
        main.EntryList.SelectedItem = main.EntryList.ItemsSource.Cast<EntryItem>().FirstOrDefault(i => i.Entry.Title == title);

    /// <summary>Wartet, bis Datenbindungen und Layout abgearbeitet sind.</summary>
    static async Task Idle()
    {
        // The 250 ms pause is followed by an empty call queued at ApplicationIdle priority. This
        // returns only after the dispatcher has run the higher-priority work queued so far, such
        // as layout and rendering.
        await Task.Delay(250);
        await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { },
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Das ganze Fenster als PNG, mit seiner Hintergrundfarbe.</summary>
    static async Task Shot(Window w, string name)
    {
        await Idle();
        // Captures the window's first visual child if it is a FrameworkElement, otherwise its
        // Content; the window background is passed along to be painted behind it.
        var root = VisualTreeHelper.GetChildrenCount(w) > 0
            ? VisualTreeHelper.GetChild(w, 0) as FrameworkElement ?? (FrameworkElement)w.Content
            : (FrameworkElement)w.Content;
        await ShotElement(root, name, w.Background);
    }

    /// <summary>Ein Element als PNG in doppelter Auflösung, wahlweise mit Hintergrund.</summary>
    static async Task ShotElement(FrameworkElement e, string name, Brush? background = null)
    {
        await Idle();
        // Pixel size is twice the layout size, rounded up; a 640.5 by 400 element becomes 1281 by
        // 800 pixels. Rendering at 192 dpi, twice the 96 dpi default, fills that size.
        int pw = (int)Math.Ceiling(e.ActualWidth * 2), ph = (int)Math.Ceiling(e.ActualHeight * 2);
        if (pw == 0 || ph == 0) return;       // nicht gezeichnet
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var bounds = new System.Windows.Rect(0, 0, e.ActualWidth, e.ActualHeight);
            if (background is not null) dc.DrawRectangle(background, null, bounds);
            // A VisualBrush anchored top left without stretching draws the element at its own size
            // into the new visual, on top of the optional background.
            dc.DrawRectangle(new VisualBrush(e) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, bounds);
        }
        var bmp = new RenderTargetBitmap(pw, ph, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // Any earlier file with the same name is overwritten.
        using var fs = File.Create(Path.Combine(_out, name + ".png"));
        enc.Save(fs);
    }

    /// <summary>Erfundener Beispielinhalt.</summary>
    static void FillDemo(Vault v)
    {
        // Every entry is linked to one of these three groups through its Id.
        Group privat = new() { Name = D("Privat", "Private") }, arbeit = new() { Name = D("Arbeit", "Work") },
              finanzen = new() { Name = D("Finanzen", "Finance") };
        v.Groups.AddRange([privat, arbeit, finanzen]);

        var family   = D("Familie", "Family");
        var work     = D("Arbeit", "Work");

        // The arguments are title, user name, URL, group and password, followed by any number of
        // tags.
        var bank = CreateEntry(D("E-Banking", "Online banking"), "12345678", "https://ebanking.example.ch", finanzen, "Tq7#vB9!mZp2@Lk4",
            "Bank", family);
        bank.Favorite = true;
        bank.Notes = D("Vertragsnummer im Ordner «Bank» im Büroschrank.", "Contract number in the \"Bank\" binder in the office cupboard.");
        // The attachment holds 184,320 zero bytes, which is 180 KiB.
        bank.Attachments.Add(new() { Name = D("Vertrag E-Banking.pdf", "Online banking contract.pdf"), Data = new byte[184_320] });
        bank.Fields.Add(new() { Name = D("PIN Karte", "Card PIN"), Value = new("4711"), IsSecret = true });

        var kasse = CreateEntry(D("Krankenkasse", "Health insurance"), "anna.muster@example.ch", "https://portal.kk.example.ch", privat,
            "Wolke-Fenster-Ast-17", family, "2FA");
        kasse.Totp = new("JBSWY3DPEHPK3PXP");

        v.Entries.AddRange([bank, kasse,
            CreateEntry(D("Mail privat", "Personal mail"), "anna.muster@example.ch", "https://mail.example.ch", privat, "Hx4!rT8@qW2#", "2FA"),
            CreateEntry(D("Steuern online", "Tax return online"), "anna.muster", "https://steuern.example.ch", finanzen, "Berg-Fluss-Tal-93", "Bank"),
            CreateEntry(D("Online-Shop", "Online shop"), "anna.muster@example.ch", "https://shop.example.ch", privat, "123456"),
            CreateEntry(D("WLAN Zuhause", "Home Wi-Fi"), D("Familie-5G", "Family-5G"), "", privat, "Velo-Sommer-Garten-2026", family),
            CreateEntry(D("NAS Büro", "Office NAS"), "admin", "https://nas.local:5001", arbeit, "Kp9$Lm3!Xs7&Qa1", work),
            CreateEntry(D("Firmen-VPN", "Company VPN"), "a.muster", "https://vpn.firma.example.ch", arbeit, "Hx4!rT8@qW2#", work, "2FA"),
            CreateEntry("Router", "admin", "http://192.168.1.1", privat, "Router-Turm-Lampe-55")]);

        var now = DateTimeOffset.UtcNow;
        // J adds a journal record dated minutesAgo before one shared now; 4320 minutes is three
        // days back and 60 is one hour.
        void J(int minutesAgo, string user, string pc, string action, string subject = "", string detail = "")
            => v.Journal.Add(new() { At = now.AddMinutes(-minutesAgo), User = user, Machine = pc,
                                     Action = action, Subject = subject, Detail = detail });
        J(4320, "anna", "PC-BUERO", D("Tresor geöffnet", "Vault opened"));
        J(4318, "anna", "PC-BUERO", D("KeePass-Import", "KeePass import"), detail: D("9 Einträge", "9 entries"));
        J(4300, "anna", "PC-BUERO", D("Tresor gesperrt", "Vault locked"), detail: D("von Hand", "manually"));
        J(1500, "beat", "LAPTOP-BEAT", D("Tresor geöffnet", "Vault opened"));
        J(1498, "beat", "LAPTOP-BEAT", D("Passwort kopiert", "Password copied"), D("WLAN Zuhause", "Home Wi-Fi"));
        J(1490, "beat", "LAPTOP-BEAT", D("Tresor gesperrt", "Vault locked"), detail: D("automatisch nach 5 Minuten ohne Eingabe", "automatically after 5 minutes without input"));
        J(60, "anna", "PC-BUERO", D("Tresor geöffnet", "Vault opened"), detail: D("vorher 1 Fehlversuch", "1 failed attempt before"));
        J(58, "anna", "PC-BUERO", D("Eintrag geändert", "Entry changed"), D("E-Banking", "Online banking"), D("Passwort geändert", "Password changed"));
        J(55, "anna", "PC-BUERO", D("Tag umbenannt", "Tag renamed"), "Bank", D("vorher «Finanzen», 2 Einträge", "previously \"Finance\", 2 entries"));
        J(50, "anna", "PC-BUERO", D("Passwort angezeigt", "Password shown"), "Router");
        J(12, "anna", "PC-BUERO", D("Schlüsseldatei eingeschaltet", "Key file switched on"), detail: D("zweiter Faktor", "second factor"));
    }

    /// <summary>
    /// The group is linked by its Id, and the params tags are copied into a new list.
    /// </summary>
    internal static Entry CreateEntry(string title, string user, string url, Group g, string pw, params string[] tags)
        => new() { Title = title, Username = user, Url = url, GroupId = g.Id,
                   Password = new(pw), Tags = [.. tags] };
}
