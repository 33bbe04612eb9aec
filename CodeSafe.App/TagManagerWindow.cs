/*
 * A dialog that lists every tag with its entry count and offers rename and remove buttons per tag.
 * It changes nothing itself. Each button calls a callback supplied by the caller with the tag
 * name, and when that callback returns true, `Fill` rebuilds the whole list from
 * `Vault.TagCounts`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>
/// Tags verwalten: umbenennen (auch zusammenführen) und entfernen. Die eigentliche Änderung übernimmt der
/// Aufrufer, darum liefert der Dialog nur die Absicht; die Liste wird danach neu aufgebaut.
/// </summary>
public sealed class TagManagerWindow : DialogBase
{
    private readonly Vault _vault;
    /// <summary>
    /// Both callbacks receive a tag name and return true when the vault changed, which triggers a
    /// rebuild.
    /// </summary>
    private readonly Func<string, bool> _rename;
    private readonly Func<string, bool> _delete;
    private readonly StackPanel _list = new();

    public TagManagerWindow(Vault vault, Func<string, bool> rename, Func<string, bool> delete)
        : base(Localizer.Localize("Tags verwalten"), 520)
    {
        _vault = vault;
        _rename = rename;
        _delete = delete;

        var hint = new TextBlock
        {
            Text = Localizer.Localize("Umbenennen ändert den Tag bei allen Einträgen. Gibst du den Namen eines anderen Tags ein, werden beide zusammengeführt. ") +
                   Localizer.Localize("Entfernen nimmt den Tag von allen Einträgen weg, die Einträge bleiben."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
        Add(hint);

        var scroll = new ScrollViewer { Content = _list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Add(scroll);

        Fill();
        // Close is not the default button, so Enter does not close the dialog by itself.
        AddButtons(Localizer.Localize("Schliessen"), (_, _) => Close(), isDefault: false);
    }

    /// <summary>
    /// Discards all rows and rebuilds them from fresh counts, so merged or removed tags disappear
    /// and counts update after each change.
    /// </summary>
    private void Fill()
    {
        _list.Children.Clear();
        var tags = _vault.TagCounts();

        // With no tags, a hint explaining where tags are entered replaces the list.
        if (tags.Count == 0)
        {
            var empty = new TextBlock { Text = Localizer.Localize("Noch keine Tags. Tags vergibst du beim Eintrag im Feld «Tags»."), TextWrapping = TextWrapping.Wrap };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "SubTextBrush");
            _list.Children.Add(empty);
            return;
        }

        foreach (var (tag, count) in tags)
        {
            // Each row's handlers capture this row's tag name.
            string name = tag;

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);

            var rename = new Button { Content = Localizer.Localize("Umbenennen…"), Margin = new Thickness(0, 0, 6, 0) };
            var delete = new Button { Content = Localizer.Localize("Entfernen…") };
            // The rebuild replaces this very button; nothing is refreshed when the callback
            // reports no change.
            rename.Click += (_, _) => { if (_rename(name)) Fill(); };
            delete.Click += (_, _) => { if (_delete(name)) Fill(); };

            actions.Children.Add(rename);
            actions.Children.Add(delete);
            row.Children.Add(actions);

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            label.Inlines.Add(new Run(tag) { FontWeight = FontWeights.SemiBold });
            // A count of 1 takes the singular text; 3 becomes "3 Einträge".
            label.Inlines.Add(new Run("   " + (count == 1 ? Localizer.Localize("1 Eintrag") : Localizer.Format("{0} Einträge", count))));
            ((Run)label.Inlines.LastInline).SetResourceReference(TextElement.ForegroundProperty, "SubTextBrush");
            row.Children.Add(label);

            _list.Children.Add(row);
        }
    }
}
