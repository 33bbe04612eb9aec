using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using CodeSafe.Core;

namespace CodeSafe.App;

/// Keeps the fixed spacing on the left and right of a form box and only sizes it
/// along its height, so the box cannot be pulled away sideways and the spacing to
/// the window edge stays exactly as it is.
public sealed class VerticalOnlyConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a Thickness gives a zero margin. For (12, 4, 12, 8) the result is (0,
    /// 4, 0, 8).
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Thickness t ? new Thickness(0, t.Top, 0, t.Bottom) : new Thickness(0);
    /// <summary>
    /// One-way only, since the dropped left and right values cannot be restored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// One entry of the group tree.
public sealed record NavItem(string Kind, string Name, string Icon, int Count, Group? Group = null, string? TagName = null);

/// One entry of the middle list.
public sealed record EntryItem(Entry Entry, string Title, string Subtitle, string Initial, string Badge);
