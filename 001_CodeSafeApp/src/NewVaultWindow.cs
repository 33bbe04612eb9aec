using System.Windows.Controls;

namespace CodeSafe.App;

public sealed class NewVaultWindow : DialogBase
{
    public TextBox VaultName { get; } = new();
    public TextBox Location { get; } = new();
    public PasswordBox Password1 { get; } = new();
    public PasswordBox Password2 { get; } = new();
    public CheckBox Understood { get; } = new();

    public NewVaultWindow() : base("CodeSafe", 520) { }
}
