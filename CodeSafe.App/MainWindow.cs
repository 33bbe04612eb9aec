/*
 * Shows an open vault in three columns: navigation built from groups and tags, the filtered and
 * sorted entry list, and the chosen entry's fields. Every change goes through Save, which persists
 * the session and then rebuilds everything through the chain Refresh, ShowEntries, ShowEntry,
 * because the vault may afterwards be a merged instance. A one-second timer updates the 2FA code
 * and checks idle time. Locking, whether from the timer, a minimize or the menu, only sets flags
 * and closes the window; OnClosing then writes the journal entry, saves, clears the clipboard,
 * stores the window size and disposes the session. _closing and _givenBack stop that teardown from
 * running twice and refuse saves once the session has been disposed.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CodeSafe.Core;
using Microsoft.Win32;

namespace CodeSafe.App;

/// <summary>
/// Das Hauptfenster eines geöffneten Tresors: links Alle/Gruppen/Tags, in der Mitte die Einträge,
/// rechts der gewählte Eintrag. Das Menü «⋯» erreicht alle weiteren Dialoge. Jede Änderung wird
/// sofort gespeichert; nach Leerlauf, beim Minimieren (falls eingestellt) oder von Hand wird gesperrt.
/// </summary>
public sealed class MainWindow : Window
{
    public ListBox NavList { get; } = new();
    public ListBox EntryList { get; } = new();
    public TextBox Search { get; } = new();
    public TextBlock Status { get; } = new();
    public Button MoreButton { get; } = new();

    /// <summary>
    /// Owned by this window from construction until OnClosing disposes it.
    /// </summary>
    private readonly VaultSession _session;
    private readonly StackPanel _detail = new() { Margin = new Thickness(24, 16, 24, 24) };
    /// <summary>
    /// Started only after Loaded and stopped in OnClosing, so Tick never runs before the first save
    /// or after teardown.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Reset in Loaded; Tick counts idle time from this moment at the latest.
    /// </summary>
    private DateTime _openedAt = DateTime.UtcNow;
    /// <summary>
    /// _firstSave makes only the first successful save keep a backup. _toStart is set only by Lock,
    /// _closing once teardown starts, and _givenBack just before the session is disposed.
    /// </summary>
    private bool _firstSave = true, _toStart, _closing, _givenBack;
    /// <summary>
    /// Null when the window was closed directly rather than through Lock; the journal then records
    /// «von Hand».
    /// </summary>
    private string? _lockDetail;
    /// <summary>
    /// Null unless the shown entry has a 2FA value that parses; while null, UpdateTotp leaves the
    /// two text blocks alone.
    /// </summary>
    private TotpSpec? _totp;
    /// <summary>
    /// ShowEntry replaces both blocks for each entry with 2FA, so the initial instances are never
    /// placed in the window.
    /// </summary>
    private TextBlock _totpCode = new(), _totpLeft = new();

    /// <summary>
    /// Always the session's current vault: a save may replace it with a merged instance.
    /// </summary>
    private Vault Vault => _session.Vault;

    public MainWindow(VaultSession session, int failedTries)
    {
        _session = session;
        var settings = AppSettings.Current;
        // The stored size (0 = never stored) wins over the default.
        Width = settings.WindowWidth > 0 ? settings.WindowWidth : 1100;
        Height = settings.WindowHeight > 0 ? settings.WindowHeight : 700;
        // Width and Height are still set, so un-maximizing returns to the stored size.
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // Kopfzeile: Logo, Suche, Menü
        var logo = new Image { Height = 30, Margin = new Thickness(0, 0, 24, 0) };
        logo.SetResourceReference(Image.SourceProperty, "LogoClaim");
        MoreButton.Content = "⋯";
        MoreButton.ToolTip = Localizer.Localize("Weitere Funktionen");
        MoreButton.Padding = new Thickness(14, 2, 14, 4);
        MoreButton.Margin = new Thickness(12, 0, 0, 0);
        // The menu is built afresh on each click, so items that depend on the session's state are
        // current.
        MoreButton.Click += (_, _) => OpenMenu();
        Search.VerticalContentAlignment = VerticalAlignment.Center;
        Search.Padding = new Thickness(4);
        Search.ToolTip = Localizer.Localize("Sucht in Titel, Benutzername, URL, Notizen und Tags");
        // Every keystroke rebuilds the entry list and the detail pane.
        Search.TextChanged += (_, _) => ShowEntries();
        var header = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        DockPanel.SetDock(MoreButton, Dock.Right);
        header.Children.Add(logo);
        header.Children.Add(MoreButton);
        header.Children.Add(new TextBlock { Text = "🔍", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        header.Children.Add(Search);

        // Die Listen: Vorlagen aus XAML, damit die Farben dem Design folgen.
        NavList.ItemTemplate = Templated(
            "<DockPanel Margin='4,3'><TextBlock Text='{Binding Icon}' Width='24'/>" +
            "<TextBlock DockPanel.Dock='Right' Text='{Binding Count}' Foreground='{DynamicResource SubTextBrush}'/>" +
            "<TextBlock Text='{Binding Name}' TextTrimming='CharacterEllipsis'/></DockPanel>");
        EntryList.ItemTemplate = Templated(
            "<DockPanel Margin='4,5'><Border Width='34' Height='34' CornerRadius='17' Margin='0,0,10,0' Background='{DynamicResource AccentBrush}'>" +
            "<TextBlock Text='{Binding Initial}' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<TextBlock DockPanel.Dock='Right' Text='{Binding Badge}' FontSize='11' VerticalAlignment='Center' Foreground='{DynamicResource GoldBrush}'/>" +
            "<StackPanel><TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>" +
            "<TextBlock Text='{Binding Subtitle}' FontSize='12' TextTrimming='CharacterEllipsis' Foreground='{DynamicResource SubTextBrush}'/></StackPanel></DockPanel>");
        // Disabling horizontal scrolling keeps stretched items as wide as the list, so
        // CharacterEllipsis can trim long text.
        foreach (var list in new[] { NavList, EntryList })
        {
            list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            list.BorderThickness = new Thickness(0);
            list.Background = Brushes.Transparent;
            list.SetResourceReference(ForegroundProperty, "TextBrush");
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        }
        // Changing the navigation rebuilds the entries; changing the entry fills the detail pane.
        NavList.SelectionChanged += (_, _) => ShowEntries();
        EntryList.SelectionChanged += (_, _) => ShowEntry();

        // Fixed widths of 220 and 320 for navigation and entries; the detail pane takes the rest.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        var navPanel = Panel(NavList, "PanelBrush", new Thickness(0, 0, 1, 0));
        var entryPanel = Panel(EntryList, "WindowBrush", new Thickness(0, 0, 1, 0));
        var detail = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(entryPanel, 1);
        Grid.SetColumn(detail, 2);
        columns.Children.Add(navPanel);
        columns.Children.Add(entryPanel);
        columns.Children.Add(detail);

        Status.Margin = new Thickness(16, 5, 16, 6);
        Status.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
        var top = Panel(header, "HeaderBrush", new Thickness(0, 0, 0, 1));
        var bottom = Panel(Status, "PanelBrush", new Thickness(0, 1, 0, 0));
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Top and bottom are docked, so the last child, the columns, fills the remaining space.
        Content = new DockPanel { Children = { top, bottom, columns } };

        // A static event: it is unsubscribed in OnClosing so a closed window no longer receives
        // it.
        SecureClipboard.Countdown += ShowCountdown;
        _timer.Tick += (_, _) => Tick();
        StateChanged += (_, _) =>
        {
            // Locked after the state change has been handled, not inside it.
            if (WindowState == WindowState.Minimized && AppSettings.Current.LockOnMinimize)
                Dispatcher.InvokeAsync(() => Lock(Localizer.Localize("von Hand")));
        };
        // Runs once the window is shown. Three failed tries give the detail «vorher 3
        // Fehlversuche», one gives the singular, none leaves it empty. This first Save also writes
        // the backup, and _openedAt is reset after it so the idle limit counts from here.
        Loaded += (_, _) =>
        {
            Log(Localizer.Localize("Tresor geöffnet"), "",
                failedTries == 1 ? Localizer.Localize("vorher 1 Fehlversuch")
                : failedTries > 1 ? Localizer.Format("vorher {0} Fehlversuche", failedTries) : "");
            Save();
            _openedAt = DateTime.UtcNow;
            _timer.Start();
        };
        // Fills the lists before the window is shown.
        Refresh();
    }

    /// <summary>
    /// The WPF presentation namespace is the default namespace, so element names in the body
    /// resolve without a prefix.
    /// </summary>
    private static DataTemplate Templated(string body) => (DataTemplate)XamlReader.Parse(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + body + "</DataTemplate>");

    /// <summary>A border in one of the theme's brushes with a separating line.</summary>
    private static Border Panel(UIElement child, string brush, Thickness line)
    {
        // The thickness draws only the chosen sides; for example (0, 0, 1, 0) gives a single line
        // on the right.
        var border = new Border { Child = child, BorderThickness = line };
        border.SetResourceReference(Border.BackgroundProperty, brush);
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return border;
    }

    /// <summary>
    /// Rebuilds the navigation from the current vault and keeps the chosen item (by kind, group id
    /// or tag), falling back to «all».
    /// </summary>
    private void Refresh()
    {
        // Read once, so the whole rebuild uses the same vault instance.
        var v = Vault;
        // An empty vault name gives just «CodeSafe».
        Title = v.Name.Length > 0 ? v.Name + " – CodeSafe" : "CodeSafe";
        // «All» always comes first, which is what the nav[0] fallback below relies on.
        var nav = new List<NavItem> { new("all", Localizer.Localize("Alle Einträge"), "☰", v.Entries.Count) };
        // Groups are sorted by name ignoring case, each with the number of entries holding its id.
        nav.AddRange(v.Groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new NavItem("group", g.Name, "📁", v.Entries.Count(e => e.GroupId == g.Id), g)));
        // Tags follow in the order TagCounts returns them, with their counts.
        foreach (var (tag, count) in v.TagCounts())
            nav.Add(new NavItem("tag", tag, "#", count, TagName: tag));

        var old = NavList.SelectedItem as NavItem;
        NavList.ItemsSource = nav;
        // Matches by kind, group id and tag name, so a renamed group stays selected. A deleted
        // group or tag, or no previous selection at all, falls back to «all».
        NavList.SelectedItem = nav.FirstOrDefault(n => n.Kind == old?.Kind && n.Group?.Id == old.Group?.Id && n.TagName == old.TagName) ?? nav[0];
        // Called directly so the entries reflect the new vault even when the selection raised no
        // change event.
        ShowEntries();
    }

    /// <summary>The entries of the chosen navigation item that match the search, sorted by title.</summary>
    private void ShowEntries()
    {
        // With no navigation item chosen, the switch falls through to true and every entry is
        // shown.
        var nav = NavList.SelectedItem as NavItem;
        var query = Search.Text.Trim();
        // The chosen entry's id is remembered so it can be chosen again in the rebuilt list.
        var id = (EntryList.SelectedItem as EntryItem)?.Entry.Id;
        // Search covers title, username, URL, notes and every tag; a blank search matches all.
        var items = Vault.Entries
            .Where(e => nav?.Kind switch
            {
                "group" => e.GroupId == nav.Group!.Id,
                "tag" => e.Tags.Contains(nav.TagName!),
                _ => true,
            })
            .Where(e => query.Length == 0 || new[] { e.Title, e.Username, e.Url, e.Notes }.Concat(e.Tags)
                .Any(s => s.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => new EntryItem(e, e.Title, e.Username.Length > 0 ? e.Username : e.Url,
                e.Title.Length > 0 ? char.ToUpper(e.Title[0]).ToString() : "?",
                ((e.Favorite ? "★ " : "") + (e.Totp.IsEmpty ? "" : "2FA")).Trim()))
            .ToList();
        EntryList.ItemsSource = items;
        // An entry that no longer passes the filter leaves nothing selected, and the detail pane
        // shows its prompt.
        EntryList.SelectedItem = items.FirstOrDefault(i => i.Entry.Id == id);
        // The list may keep an equal item selected without a change event, so the fields are
        // always shown afresh.
        ShowEntry();
    }

    /// <summary>Shows the chosen entry's fields, 2FA code, custom fields and attachments.</summary>
    private void ShowEntry()
    {
        // Clearing _totp first stops Tick from updating the code of a previous entry.
        _detail.Children.Clear();
        _totp = null;
        if (EntryList.SelectedItem is not EntryItem { Entry: var e })
        {
            _detail.Children.Add(Sub(new TextBlock { Text = Localizer.Localize("Wähle einen Eintrag aus der Liste.") }));
            return;
        }

        _detail.Children.Add(new TextBlock { Text = e.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Field(Localizer.Localize("Benutzername"), e.Username, e.Username);
        // Shown masked but copied in clear; only a copy that succeeded is journalled and saved,
        // and that save rebuilds the lists and this pane.
        Field(Localizer.Localize("Passwort"), Mask(e.Password), e.Password.Reveal(),
            () => { Log(Localizer.Localize("Passwort kopiert"), e.Title); Save(); });
        Field("URL", e.Url, e.Url);

        // Null means no 2FA row; the setup button below is added either way.
        var spec = Totp.Parse(e.Totp.Reveal());
        if (spec is not null)
        {
            Label(Localizer.Localize("2FA-Code"));
            _totpCode = new TextBlock { FontSize = 22, FontFamily = new FontFamily("Consolas") };
            _totpLeft = Sub(new TextBlock { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            // The copy button computes the code at click time instead of reading the shown text,
            // which can be up to a second old.
            _detail.Children.Add(new DockPanel { Children = { Act(Localizer.Localize("Kopieren"), () => Copy(spec.Code(DateTimeOffset.UtcNow))),
                new StackPanel { Orientation = Orientation.Horizontal, Children = { _totpCode, _totpLeft } } } });
            // Set only after the new text blocks exist, so UpdateTotp writes into the current
            // entry's controls.
            _totp = spec;
            UpdateTotp();
        }
        var setup = Act(Localizer.Localize("2FA einrichten…"), () => SetupTotp(e));
        setup.HorizontalAlignment = HorizontalAlignment.Left;
        setup.Margin = new Thickness(0, 10, 0, 0);
        _detail.Children.Add(setup);

        // Secret custom fields are masked but copy their clear value; the others show and copy the
        // same text.
        foreach (var f in e.Fields)
            Field(f.Name, f.IsSecret ? Mask(f.Value) : f.Value.Reveal(), f.Value.Reveal());
        // Notes, tags and group get no copy button; an entry whose group id matches no group has
        // no group row.
        Field(Localizer.Localize("Notizen"), e.Notes);
        Field("Tags", string.Join(", ", e.Tags));
        Field(Localizer.Localize("Gruppe"), Vault.Groups.FirstOrDefault(g => g.Id == e.GroupId)?.Name ?? "");

        if (e.Attachments.Count > 0) Label(Localizer.Localize("Anhänge"));
        foreach (var a in e.Attachments)
        {
            // The result depends on the byte count, for example 512 bytes gives "512 B", 1536
            // gives "1.5 KB" and 2,621,440 gives "2.5 MB". The decimal separator follows the
            // current culture.
            var size = a.Data.Length < 1024 ? $"{a.Data.Length} B"
                     : a.Data.Length < 1024 * 1024 ? $"{a.Data.Length / 1024.0:0.#} KB" : $"{a.Data.Length / 1048576.0:0.#} MB";
            _detail.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 4),
                Children = { Act(Localizer.Localize("Speichern…"), () => SaveAttachment(a)),
                             new TextBlock { Text = $"{a.Name}   ({size})", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap } }
            });
        }
    }

    /// <summary>
    /// The mask has a fixed length, so it does not reveal the value's length. An empty value gives
    /// an empty string, so Field leaves the row out.
    /// </summary>
    private static string Mask(ProtectedValue value) => value.IsEmpty ? "" : "••••••••••";

    private static TextBlock Sub(TextBlock text)
    {
        text.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
        return text;
    }

    private void Label(string text) =>
        _detail.Children.Add(Sub(new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(0, 14, 0, 2) }));

    /// <summary>A button docked to the right of its row.</summary>
    private static Button Act(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    /// <summary>
    /// One labelled value, left out when empty; with <paramref name="copy"/> a copy button that
    /// runs <paramref name="copied"/> once the text is in the clipboard.
    /// </summary>
    private void Field(string label, string shown, string? copy = null, Action? copied = null)
    {
        // Empty shown text drops both the label and the row.
        if (shown.Length == 0) return;
        Label(label);
        var row = new DockPanel();
        // The callback runs only when the text actually reached the clipboard.
        if (copy is not null) row.Children.Add(Act(Localizer.Localize("Kopieren"), () => { if (Copy(copy)) copied?.Invoke(); }));
        row.Children.Add(new TextBlock { Text = shown, FontSize = 15, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        _detail.Children.Add(row);
    }

    private bool Copy(string text)
    {
        if (SecureClipboard.Copy(text)) return true;
        // The clipboard can be held by another program; the user sees why nothing was copied.
        Status.Text = Localizer.Localize("Die Zwischenablage ist gerade belegt. Bitte nochmals versuchen.");
        return false;
    }

    /// <summary>
    /// Seconds above zero show the time left; zero or less shows that the clipboard was cleared.
    /// </summary>
    private void ShowCountdown(int seconds) =>
        Status.Text = seconds > 0 ? Localizer.Format("Zwischenablage wird in {0} s geleert", seconds)
                                  : Localizer.Localize("Zwischenablage geleert");

    private void UpdateTotp()
    {
        if (_totp is null) return;
        var now = DateTimeOffset.UtcNow;
        _totpCode.Text = _totp.Code(now);
        // The code and the seconds left are taken from the same moment, so they always agree.
        _totpLeft.Text = Localizer.Format("noch {0} s", _totp.SecondsLeft(now));
    }

    private void SetupTotp(Entry entry)
    {
        var dialog = new TotpWindow(entry.Totp.Reveal()) { Owner = this };
        // On cancel, the entry is left unchanged.
        if (dialog.ShowDialog() != true) return;
        entry.Totp = new ProtectedValue(dialog.Value!);
        // Setting the entry's time and touching the vault both mark the change before it is
        // journalled and saved.
        entry.Modified = DateTimeOffset.UtcNow;
        Vault.Touch();
        Log(Localizer.Localize("Eintrag geändert"), entry.Title, Localizer.Localize("2FA eingerichtet"));
        Save();
    }

    private void SaveAttachment(Attachment attachment)
    {
        // The attachment's name is passed through CleanName before it is offered as the file name.
        var dialog = new SaveFileDialog { Title = Localizer.Localize("Anhang speichern"), FileName = Attachment.CleanName(attachment.Name) };
        if (dialog.ShowDialog(this) != true) return;
        // Only IO and access errors are shown; other exceptions pass on to the caller.
        try { File.WriteAllBytes(dialog.FileName, attachment.Data); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Dialogs.Error(this, Localizer.Format("Der Anhang konnte nicht gespeichert werden: {0}", ex.Message)); }
    }

    /// <summary>
    /// Adds to the current vault's journal in memory only; it is written by the next Save.
    /// </summary>
    private void Log(string action, string subject = "", string detail = "") =>
        Vault.Journal.Add(new JournalEntry { Action = action, Subject = subject, Detail = detail });

    /// <summary>
    /// Saves the session (the first save after opening also keeps a backup) and rebuilds the lists,
    /// since the vault may now be a merged instance. Errors are shown; false when nothing was saved.
    /// Once a lock has saved and given the session back (a dialog may still be returning), nothing
    /// more is saved: its data key is zeroed.
    /// </summary>
    private bool Save()
    {
        // After teardown the session's data key is zeroed, so a dialog returning late cannot write
        // with it.
        if (_givenBack) return false;
        try
        {
            // If the first save fails, _firstSave stays true, so the next attempt still keeps the
            // backup.
            _session.Save(backup: _firstSave);
            _firstSave = false;
            Status.Text = Localizer.Format("Gespeichert {0:HH:mm:ss}", DateTime.Now);
            return true;
        }
        catch (Exception ex) when (ex is VaultConflictException or IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, Localizer.Format("Speichern fehlgeschlagen: {0}", ex.Message));
            return false;
        }
        finally { Refresh(); }
    }

    private void OpenMenu()
    {
        var menu = new ContextMenu { PlacementTarget = MoreButton, Placement = PlacementMode.Bottom };
        void Item(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Each dialog gets this window as owner and is shown modally, so the main window waits
        // until it closes.
        Item(Localizer.Localize("Passwort-Generator…"), () => new GeneratorWindow(false) { Owner = this }.ShowDialog());
        // The settings dialog saves a name change through this window's Save, so its errors and
        // refresh are handled the same way.
        Item(Localizer.Localize("Einstellungen…"), () => new SettingsWindow(_session, Save) { Owner = this }.ShowDialog());
        Item(Localizer.Localize("Tags verwalten…"), ManageTags);
        // The journal window lists the vault as it is when opened.
        Item(Localizer.Localize("Journal…"), () => new JournalWindow(Vault) { Owner = this }.ShowDialog());
        menu.Items.Add(new Separator());
        Item(Localizer.Localize("Schlüsseldatei…"), () => OpenKeyFile(false));
        // Offered only while the session uses a key file.
        if (_session.UsesKeyFile) Item(Localizer.Localize("Schlüsseldatei entfernen…"), () => OpenKeyFile(true));
        Item(Localizer.Localize("YubiKey…"), OpenYubiKey);
        menu.Items.Add(new Separator());
        Item(Localizer.Localize("KeePass-Datei importieren…"), ImportKdbx);
        Item(Localizer.Localize("CSV importieren…"), ImportCsv);
        Item(Localizer.Localize("CSV exportieren…"), ExportCsv);
        menu.Items.Add(new Separator());
        Item(Localizer.Localize("Sperren"), () => Lock(Localizer.Localize("von Hand")));
        MoreButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void ManageTags()
    {
        // Saved once the dialog is closed: a save may merge into a new vault instance, and the
        // dialog lists the tags of the one it was given.
        var before = Vault.Modified;
        // Declared before it is assigned so the callbacks can capture it and use the tag manager
        // as owner of their own dialogs.
        TagManagerWindow? window = null;
        window = new TagManagerWindow(Vault, tag => RenameTag(window!, tag), tag => RemoveTag(window!, tag)) { Owner = this };
        window.ShowDialog();
        if (Vault.Modified != before) Save();
    }

    private bool RenameTag(Window owner, string tag)
    {
        var ask = new DialogBase(Localizer.Localize("Tag umbenennen"), 400) { Owner = owner };
        ask.AddLabel(Localizer.Localize("Neuer Name"));
        var box = ask.Add(new TextBox { Text = tag });
        ask.AddButtons(Localizer.Localize("Umbenennen"), (_, _) => ask.DialogResult = true);
        ask.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // Cancel gives an empty name, which, like an unchanged name, ends without a change.
        var name = ask.ShowDialog() == true ? box.Text.Trim() : "";
        if (name.Length == 0 || name == tag) return false;
        int count = ReplaceTag(tag, name);
        if (count == 0) return false;
        // Renaming «work» to «job» on three entries logs «vorher «work», 3 Einträge» under the
        // subject «job».
        Log(Localizer.Localize("Tag umbenannt"), name, Localizer.Format("vorher «{0}», {1} Einträge", tag, count));
        return true;
    }

    private bool RemoveTag(Window owner, string tag)
    {
        if (!Dialogs.Confirm(owner, Localizer.Format("Den Tag «{0}» von allen Einträgen entfernen? Die Einträge bleiben.", tag)))
            return false;
        // An empty replacement drops the tag from every entry.
        int count = ReplaceTag(tag, "");
        if (count == 0) return false;
        Log(Localizer.Localize("Tag entfernt"), tag, Localizer.Format("{0} Einträge", count));
        return true;
    }

    /// <summary>
    /// Replaces the tag on every entry (an empty replacement removes it); a tag the entry already
    /// has merges with it. Returns how many entries changed.
    /// </summary>
    private int ReplaceTag(string tag, string replacement)
    {
        // Materialized first, because the loop changes the tags the filter tests.
        var hits = Vault.Entries.Where(e => e.Tags.Contains(tag)).ToList();
        foreach (var e in hits)
        {
            // Normalizing after the replacement folds a renamed tag into an equal tag the entry
            // already has.
            e.Tags = Entry.NormalizeTags(e.Tags.Select(t => t == tag ? replacement : t));
            e.Modified = DateTimeOffset.UtcNow;
        }
        // No change means no touch, so the Modified check in ManageTags sees nothing to save.
        if (hits.Count > 0) Vault.Touch();
        return hits.Count;
    }

    /// <summary>
    /// The key file dialog writes the vault itself; switching the key file on or off is then noted
    /// in the journal.
    /// </summary>
    private void OpenKeyFile(bool remove)
    {
        bool before = _session.UsesKeyFile;
        new KeyFileWindow(_session, remove) { Owner = this }.ShowDialog();
        // Closing the dialog without switching writes no journal entry and does not save.
        if (_session.UsesKeyFile == before) return;
        Log(before ? Localizer.Localize("Schlüsseldatei ausgeschaltet") : Localizer.Localize("Schlüsseldatei eingeschaltet"),
            "", Localizer.Localize("zweiter Faktor"));
        Save();
    }

    /// <summary>As with the key file: switching the YubiKey on or off is noted in the journal.</summary>
    private void OpenYubiKey()
    {
        int before = _session.HardwareSlot;
        new YubiKeyWindow(_session) { Owner = this }.ShowDialog();
        if (_session.HardwareSlot == before) return;
        // A slot of 0 means no YubiKey, so a change from 0 is logged as switched on.
        Log(before == 0 ? Localizer.Localize("YubiKey eingeschaltet") : Localizer.Localize("YubiKey ausgeschaltet"),
            "", Localizer.Localize("zweiter Faktor"));
        Save();
    }

    private void ImportKdbx()
    {
        var dialog = new KdbxImportWindow(Vault) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var r = dialog.Result;
        // Saved even when nothing was imported, unlike the CSV import.
        Log(Localizer.Localize("KeePass-Import"), "", Localizer.Format("{0} Einträge", r.Imported));
        Save();
        Info(Localizer.Format("{0} Einträge importiert.", r.Imported)
             + (r.SkippedRecycleBin > 0 ? "\n" + Localizer.Format("{0} Einträge aus dem Papierkorb übersprungen.", r.SkippedRecycleBin) : "")
             + (r.SkippedAttachments > 0 ? "\n" + Localizer.Format("{0} Anhänge nicht übernommen (fehlend oder zu gross).", r.SkippedAttachments) : "")
             + Groups(r.CreatedGroups));
    }

    private void ImportCsv()
    {
        var dialog = new OpenFileDialog { Title = Localizer.Localize("CSV-Datei wählen"), Filter = Localizer.Localize("CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*") };
        if (dialog.ShowDialog(this) != true) return;
        ImportResult r;
        // A FormatException's message is shown as it is; read errors get a general message.
        try { r = CsvTransfer.Import(Vault, File.ReadAllText(dialog.FileName)); }
        catch (FormatException ex) { Dialogs.Error(this, ex.Message); return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Dialogs.Error(this, Localizer.Format("Die Datei konnte nicht gelesen werden: {0}", ex.Message)); return; }
        // Without imported rows nothing is journalled or saved, but the summary is still shown.
        if (r.Imported > 0)
        {
            Log(Localizer.Localize("CSV-Import"), "", Localizer.Format("{0} Einträge", r.Imported));
            Save();
        }
        Info(Localizer.Format("{0} Einträge importiert.", r.Imported)
             + (r.Skipped > 0 ? "\n" + Localizer.Format("{0} Zeilen ohne Titel und Passwort übersprungen.", r.Skipped) : "")
             + Groups(r.CreatedGroups));
    }

    private static string Groups(IReadOnlyList<string> created) =>
        created.Count > 0 ? "\n" + Localizer.Format("Neue Gruppen: {0}", string.Join(", ", created)) : "";

    private void Info(string text) => MessageBox.Show(this, text, "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Information);

    private void ExportCsv()
    {
        // Nothing is written unless the user confirms the warning first.
        if (!Dialogs.Confirm(this, Localizer.Localize("Die CSV-Datei ist NICHT verschlüsselt: Wer sie lesen kann, sieht alle Passwörter. ") +
                                   Localizer.Localize("Lösche sie, sobald du sie nicht mehr brauchst.\n\nTrotzdem exportieren?")))
            return;
        var dialog = new SaveFileDialog { Title = Localizer.Localize("CSV-Export speichern"), FileName = "CodeSafe-Export.csv",
                                          Filter = Localizer.Localize("CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*") };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Written in plain text to the chosen path.
            File.WriteAllText(dialog.FileName, CsvTransfer.Export(Vault));
            Status.Text = Localizer.Format("Exportiert: {0}", dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Dialogs.Error(this, Localizer.Format("Der Export ist fehlgeschlagen: {0}", ex.Message)); }
    }

    /// <summary>
    /// Each second: the 2FA code, and the idle check. Idle time counts from the window's opening at
    /// the latest, so a machine that sat idle before the vault was opened does not lock it at once.
    /// </summary>
    private void Tick()
    {
        UpdateTotp();
        // With a limit of 5 minutes, a PC idle for 20 minutes but opened 2 minutes ago counts 2
        // and stays open; after 5 minutes without input both values reach 5 and the vault locks.
        // Any input resets the idle time and so the count.
        var idle = Native.IdleTime();
        var open = DateTime.UtcNow - _openedAt;
        int minutes = AppSettings.Current.AutoLockMinutes;
        if ((idle < open ? idle : open).TotalMinutes >= minutes)
            Lock(Localizer.Format("automatisch nach {0} Minuten ohne Eingabe", minutes));
    }

    /// <summary>Locks the vault and returns to the start window (the work happens in OnClosing).</summary>
    private void Lock(string detail)
    {
        // Stops a second lock while closing, for example a timer tick or a minimize during
        // teardown.
        if (_closing) return;
        _lockDetail = detail;
        _toStart = true;
        // Close raises OnClosing, where the actual work is done.
        Close();
    }

    /// <summary>
    /// Locking and closing alike: journal, save, clear the clipboard, stop, keep the window size and
    /// give the session back. Only a lock opens the start window, made the main window first so the
    /// application does not shut down with this one.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // If a handler cancels the close, nothing is torn down.
        base.OnClosing(e);
        if (e.Cancel || _closing) return;
        _closing = true;
        // Journalled before the final save so the entry is stored with it.
        Log(Localizer.Localize("Tresor gesperrt"), "", _lockDetail ?? Localizer.Localize("von Hand"));
        Save();
        SecureClipboard.ClearIfOurs();
        SecureClipboard.Countdown -= ShowCountdown;
        _timer.Stop();

        var settings = AppSettings.Current;
        // When maximized or minimized the restore size is stored instead of the screen-filling or
        // empty one; a zero size is skipped.
        var size = WindowState == WindowState.Normal ? new Size(ActualWidth, ActualHeight) : RestoreBounds.Size;
        if (size.Width > 0 && size.Height > 0)
        {
            settings.WindowWidth = size.Width;
            settings.WindowHeight = size.Height;
        }
        // Minimizing leaves the stored maximized flag as it was.
        if (WindowState != WindowState.Minimized) settings.WindowMaximized = WindowState == WindowState.Maximized;
        AppSettings.Save();

        // Set before Dispose so any later Save call is refused.
        _givenBack = true;
        _session.Dispose();
        if (!_toStart) return;
        // The start window is offered the same file to unlock again.
        var start = new StartWindow(_session.FilePath);
        Application.Current.MainWindow = start;
        start.Show();
    }
}
