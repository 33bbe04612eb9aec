using System.Windows.Controls;

namespace CodeSafe.App;

public sealed class StartWindow : DialogBase
{
    public TextBox VaultPath { get; } = new();

    public StartWindow(string? path) : base("CodeSafe", 480) { }
}
