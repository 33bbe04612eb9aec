using CodeSafe.Core;

namespace CodeSafe.App;

public sealed class SettingsWindow : DialogBase
{
    public SettingsWindow(VaultSession session, Func<bool> save) : base("Einstellungen", 480) { }
}
