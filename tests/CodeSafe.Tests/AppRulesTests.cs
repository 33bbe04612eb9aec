/*
 * Exercises the App's failed-unlock log and settings store through their static members: Record
 * appends a line, Read parses the file back into entries with Subject, At, User and Machine, and
 * Disabled and ReadOnly switch writing off. Every log test deletes the shared log file at its
 * start and end, so lines left by one test cannot change the counts in another.
 */
using CodeSafe.App;
using Xunit;

namespace CodeSafe.Tests;

/// <summary>
/// The App's settings and failed-unlock log (no WPF), compiled in from CodeSafe.App. They share
/// files beside the test assembly, so they run in this one class, one after another.
/// </summary>
public class AppRulesTests
{
    /// <summary>
    /// Deletes the log only if it exists, so calling this before anything was ever recorded is
    /// harmless.
    /// </summary>
    static void ClearLog() { if (File.Exists(FailedUnlocks.FilePath)) File.Delete(FailedUnlocks.FilePath); }

    [Fact]
    public void FailedUnlocksAreRecordedAndReadBack()
    {
        ClearLog();
        // A broken line in the log is skipped, not shown.
        File.WriteAllText(FailedUnlocks.FilePath, "kaputt;x\n");
        var before = DateTimeOffset.Now.AddSeconds(-1);
        FailedUnlocks.Record(Path.Combine(Path.GetTempPath(), "Familie;alt.codesafe"));
        FailedUnlocks.Record("/tmp/Arbeit.codesafe");

        var read = FailedUnlocks.Read();
        Assert.Equal(["Familie,alt.codesafe", "Arbeit.codesafe"], read.Select(e => e.Subject));
        // Setting before one second back lets entries recorded within the same second still pass
        // the time check.
        Assert.All(read, e => Assert.True(e.At >= before && e.User == Environment.UserName && e.Machine == Environment.MachineName));
        ClearLog();
    }

    [Fact]
    public void FailedUnlocksKeepTheNewest2000Lines()
    {
        ClearLog();
        var old = DateTimeOffset.Now.AddDays(-1).ToString("o");
        // Fills the log with exactly 2000 lines in the time;user;machine;subject layout, so one
        // more record has to push something out.
        File.WriteAllLines(FailedUnlocks.FilePath, Enumerable.Range(0, 2000).Select(i => $"{old};u;m;alt{i}.codesafe"));
        FailedUnlocks.Record("neu.codesafe");

        var read = FailedUnlocks.Read();
        Assert.Equal(2000, read.Count);
        // The log held 2001 lines after the record, and trimming dropped alt0, the oldest.
        Assert.Equal("alt1.codesafe", read[0].Subject);
        Assert.Equal("neu.codesafe", read[^1].Subject);
        ClearLog();
    }

    [Fact]
    public void DisabledFailedUnlocksRecordAndReadNothing()
    {
        ClearLog();
        FailedUnlocks.Record("a.codesafe");
        FailedUnlocks.Disabled = true;
        try
        {
            FailedUnlocks.Record("b.codesafe");
            // While disabled, Read returns nothing even though the file still holds the line for
            // a.
            Assert.Empty(FailedUnlocks.Read());
        }
        finally { FailedUnlocks.Disabled = false; }
        // b was never written, so after re-enabling only a remains.
        Assert.Equal("a.codesafe", Assert.Single(FailedUnlocks.Read()).Subject);
        ClearLog();
    }

    [Fact]
    public void SettingsAreClampedOnLoadAndBrokenFilesGiveDefaults()
    {
        var file = Path.Combine(AppSettings.Folder, "CodeSafe.settings.json");
        try
        {
            File.WriteAllText(file, """{ "AutoLockMinutes": 0, "ClipboardSeconds": 999, "Language": "en" }""");
            AppSettings.Load();
            // AutoLockMinutes 0 is raised to 1 and ClipboardSeconds 999 is lowered to 300, which
            // shows the bounds Load clamps to.
            Assert.Equal((1, 300, "en"), (AppSettings.Current.AutoLockMinutes, AppSettings.Current.ClipboardSeconds, AppSettings.Current.Language));

            File.WriteAllText(file, "{ kein JSON");
            AppSettings.Load();
            // Unparsable JSON yields the defaults 5 and 20 rather than an exception.
            Assert.Equal((5, 20), (AppSettings.Current.AutoLockMinutes, AppSettings.Current.ClipboardSeconds));

            // Read-only (the help pictures) leaves the file as it is.
            AppSettings.ReadOnly = true;
            AppSettings.Save();
            Assert.Equal("{ kein JSON", File.ReadAllText(file));
        }
        finally
        {
            // Resetting the static flag matters: otherwise a later Save in any test would leave
            // its file unwritten.
            AppSettings.ReadOnly = false;
            File.Delete(file);
        }
    }
}
