using System.Windows;
using System.Windows.Controls;
using CodeSafe.Core;

namespace CodeSafe.App;

public sealed class MainWindow : Window
{
    public ListBox NavList { get; } = new();
    public ListBox EntryList { get; } = new();
    public TextBox Search { get; } = new();
    public TextBlock Status { get; } = new();
    public Button MoreButton { get; } = new();

    public MainWindow(VaultSession session, int failedTries) { }
}
