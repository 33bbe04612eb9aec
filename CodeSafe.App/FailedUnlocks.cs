using CodeSafe.Core;
using System.IO;

namespace CodeSafe.App;

/// <summary>
/// A forgotten master password is usually only noticed once you really need the
/// safe again. By then the trace is gone. So every failed attempt is kept here,
/// on this computer, as a small plain-text line.
///
/// It deliberately holds none of the typed values: no password, no hardware key
/// body. What the safe file was (its name), who and where (account, machine)
/// and when - and that is it. Honest about what it is not: a record on this PC,
/// not evidence a third party could rely on.
/// </summary>
public static class FailedUnlocks
{
    /// <summary>
    /// Once the log passes this many lines, the oldest ones are dropped, so the file cannot grow
    /// without bound.
    /// </summary>
    private const int MaxLines = 2000;

    public static string FilePath => Path.Combine(AppSettings.Folder, "CodeSafe-Fehlversuche.log");

    /// Switched off, nothing is recorded and nothing is read back.
    public static bool Disabled { get; set; }

    public static void Record(string vaultPath)
    {
        // Only I/O and access errors are swallowed below; any other exception still reaches the
        // caller.
        if (Disabled) return;
        try
        {
            const string Sep = ";";
            // Round-trip "o" timestamp, so Read can parse it back with DateTimeOffset.TryParse.
            // The other three fields go through Clean, so each record stays one line of exactly
            // four fields.
            var fields = new[] { DateTimeOffset.Now.ToString("o"), Clean(Environment.UserName),
                                 Clean(Environment.MachineName), Clean(Path.GetFileName(vaultPath)) };
            var line = string.Join(Sep, fields);

            // The whole file is read and rewritten on every record. At 2000 lines plus the new
            // one, the first line is removed, leaving 2000.
            var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
            lines.Add(line);
            // Trims from the front, so the newest attempts are always the ones kept.
            if (lines.Count > MaxLines) lines.RemoveRange(0, lines.Count - MaxLines);
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed attempt that cannot be recorded must not block the unlock
            // dialog from being shown on, and the user must not end up with a
            // second, unrelated error.
        }
    }

    /// <summary>
    /// Reads the records back as journal entries, so the existing journal dialog
    /// can show them in the very same table instead of another window with the
    /// same grid. Whatever lies between the semicolons is shown as it is, so the
    /// table's sorting and search work over them unchanged.
    /// </summary>
    public static IReadOnlyList<JournalEntry> Read()
    {
        var entries = new List<JournalEntry>();
        if (Disabled) return entries;
        try
        {
            if (!File.Exists(FilePath)) return entries;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // Clean never leaves a semicolon inside a field, so splitting on it yields exactly
                // the recorded fields.
                var p = line.Split(';');
                // Lines with fewer than four fields or an unparsable time are skipped silently,
                // not shown as broken rows.
                if (p.Length >= 4 && DateTimeOffset.TryParse(p[0], out var at))
                    entries.Add(new JournalEntry
                    {
                        At      = at,
                        User    = p[1],
                        Machine = p[2],
                        Action  = Localizer.Localize("Fehlversuch beim Entsperren"),
                        Subject = p[3],
                        Detail  = Localizer.Localize("nur auf diesem PC gespeichert")
                    });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // On an I/O or access error, the entries parsed so far are returned instead of failing the
        // dialog.
        return entries;
    }

    /// Keep the line format readable on its own and unambiguous to split again.
    private static string Clean(string s) =>
        s.Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
}
