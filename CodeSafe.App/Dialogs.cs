/*
 * Small helpers shared by the windows: a warning box, a yes/no question whose default is No,
 * reading the key file named in the settings for a session, and picking a themed brush for a
 * strength level from the application resources.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>Kleine gemeinsame Bausteine der Fenster.</summary>
public static class Dialogs
{
    public static void Error(Window owner, string message)
        => MessageBox.Show(owner, message, "CodeSafe", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Inhalt der in den Einstellungen gewählten Schlüsseldatei. Fehlt sie (USB-Stick nicht eingesteckt),
    /// kommt eine verständliche Meldung.
    /// </summary>
    public static byte[]? SessionKeyFile(VaultSession session)
    {
        // Sessions without a key file get null rather than an error; when no path is set or the
        // file is missing, an IOException is thrown whose localized text includes the path if one
        // is set.
        if (!session.UsesKeyFile) return null;
        var path = AppSettings.Current.LastKeyFilePath;
        if (path is null || !File.Exists(path))
            throw new IOException(Localizer.Localize("Die Schlüsseldatei wurde nicht gefunden") + (path is null ? "." : Localizer.Format(": {0}. Ist der USB-Stick eingesteckt?", path)));
        return File.ReadAllBytes(path);
    }

    public static bool Confirm(Window owner, string message)
        => MessageBox.Show(owner, message, "CodeSafe", MessageBoxButton.YesNo, MessageBoxImage.Question,
                           MessageBoxResult.No) == MessageBoxResult.Yes;

    public static Brush StrengthBrush(StrengthLevel level)
    {
        var r = Application.Current.Resources;
        // Levels below Medium use the danger brush, Medium uses the warning brush, and anything
        // above uses the good brush; these resource keys must exist in the active theme.
        return (Brush)(level < StrengthLevel.Medium   ? r["DangerBrush"]
                      : level == StrengthLevel.Medium ? r["WarnBrush"]
                      : r["GoodBrush"]);
    }
}
