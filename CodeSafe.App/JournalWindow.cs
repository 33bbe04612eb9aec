/*
 * Combines the vault's journal with the failed unlock records kept on this PC into one list,
 * newest first, and shows it in a read-only grid under a search box. Each row keeps the raw moment
 * for sorting and a local short date text for display and searching. Typing in the box only
 * refreshes the grid's default collection view, and the view's filter reads the box text on every
 * pass, so filtering and header sorting act on the same view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// Das Journal des Tresors und die auf diesem PC festgehaltenen Fehlversuche in einer Tabelle,
/// neueste zuerst, sortierbar nach jeder Spalte und durchsuchbar.
/// </summary>
public sealed class JournalWindow : DialogBase
{
    public JournalWindow(Vault vault) : base(Localizer.Localize("Journal"), 900)
    {
        // Both sources are merged before sorting, so failed tries sit among journal entries by
        // time. The "g" format gives the current culture's short date and time, and this text is
        // what the search matches.
        var rows = vault.Journal.Concat(FailedUnlocks.Read())
            .OrderByDescending(j => j.At)
            .Select(j => new JournalRow(j.At, j.At.ToLocalTime().ToString("g"), j.User, j.Machine, j.Action, j.Subject, j.Detail))
            .ToList();

        AddLabel(Localizer.Localize("Suchen"));
        var search = Add(new TextBox());

        var grid = Add(new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowBackground = Brushes.Transparent,
            Height = 460,
            Margin = new Thickness(0, 12, 0, 0)
        });
        // Resource references rather than fixed brushes let the grid follow a theme change while
        // it is open.
        grid.SetResourceReference(BackgroundProperty, "PanelBrush");
        grid.SetResourceReference(ForegroundProperty, "TextBrush");
        grid.SetResourceReference(BorderBrushProperty, "LineBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");
        // The time column shows local text but sorts by the moment itself.
        grid.Columns.Add(new DataGridTextColumn { Header = Localizer.Localize("Zeit"), Binding = new Binding(nameof(JournalRow.When)), SortMemberPath = nameof(JournalRow.At) });
        Column(Localizer.Localize("Benutzer"), nameof(JournalRow.User));
        Column(Localizer.Localize("Computer"), nameof(JournalRow.Machine));
        Column(Localizer.Localize("Aktion"), nameof(JournalRow.Action));
        Column(Localizer.Localize("Betrifft"), nameof(JournalRow.Subject));
        Column(Localizer.Localize("Details"), nameof(JournalRow.Detail), new DataGridLength(1, DataGridLengthUnitType.Star));

        // The filter works on the grid's own view, so a sort by column header stays in place.
        var view = CollectionViewSource.GetDefaultView(rows);
        // Runs once per row on each refresh. An empty or blank search keeps every row; otherwise a
        // row stays if any shown column contains the text, ignoring case under the current
        // culture. The time is matched by its formatted text, not the raw moment.
        view.Filter = o =>
        {
            var text = search.Text.Trim();
            var r = (JournalRow)o;
            return text.Length == 0 || new[] { r.When, r.User, r.Machine, r.Action, r.Subject, r.Detail }
                .Any(f => f.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        };
        // Each keystroke re-runs the filter over all rows.
        search.TextChanged += (_, _) => view.Refresh();

        AddButtons(Localizer.Localize("Schliessen"), (_, _) => Close(), isDefault: false);
        // Focus is set on Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) => search.Focus();

        // Columns appear in the order of these calls; only Details gets a star width and fills the
        // space the other columns leave.
        void Column(string header, string property, DataGridLength? width = null) =>
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(property), Width = width ?? DataGridLength.Auto });
    }
}
