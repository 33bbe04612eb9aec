using CodeSafe.Core;

namespace CodeSafe.App;

public sealed class JournalWindow : DialogBase
{
    public JournalWindow(Vault vault) : base("Journal", 900) { }
}
