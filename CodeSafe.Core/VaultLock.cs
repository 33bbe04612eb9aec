using System.Text.Json;

namespace CodeSafe.Core;

/// <summary>
/// Sperrdatei neben dem Tresor, die anzeigt, dass ein anderes Programm ihn gerade geöffnet hält.
/// </summary>
public sealed class VaultLock : IDisposable
{
    public sealed record Holder(string Machine, string User, int ProcessId, DateTimeOffset Since);

    /// <summary>Eine Sperre gilt nach 12 Stunden als verwaist.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(12);

    private readonly string _lockPath;
    private readonly Holder _me;
    private bool _released;

    private VaultLock(string lockPath, Holder me)
    {
        _lockPath = lockPath;
        _me = me;
    }

    /// <summary>Pfad der Sperrdatei neben dem Tresor.</summary>
    public static string LockPathFor(string vaultPath) => Path.GetFullPath(vaultPath) + ".lock";

    /// <summary>Wer den Tresor sonst noch geöffnet hält; null, wenn niemand, die Sperre veraltet oder die eigene ist.</summary>
    public static Holder? OtherHolder(string vaultPath)
    {
        var path = LockPathFor(vaultPath);
        try
        {
            if (!File.Exists(path)) return null;
            var holder = JsonSerializer.Deserialize<Holder>(File.ReadAllText(path));
            if (holder is null) return null;
            // A lock older than StaleAfter is treated as absent, even if its holder is still
            // running.
            if (DateTimeOffset.UtcNow - holder.Since > StaleAfter) return null;
            // The lock written by this very process does not count as another holder.
            if (holder.Machine == Environment.MachineName && holder.User == Environment.UserName && holder.ProcessId == Environment.ProcessId) return null;
            return holder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Legt die Sperrdatei für diesen Prozess an.</summary>
    public static VaultLock Acquire(string vaultPath)
    {
        var me = new Holder(Environment.MachineName, Environment.UserName, Environment.ProcessId, DateTimeOffset.UtcNow);
        var path = LockPathFor(vaultPath);
        try
        {
            // Overwrites any existing lock file unconditionally; this method does not check for
            // another holder.
            File.WriteAllText(path, JsonSerializer.Serialize(me));
            // Hidden only keeps the file out of normal directory listings and does not protect it.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ist der Ordner schreibgeschützt, geht es ohne Sperrdatei weiter.
        }
        // Returned even when writing failed, so Dispose must cope with a missing file.
        return new VaultLock(path, me);
    }

    public void Dispose()
    {
        if (_released) return;
        // Set before any file access, so a second Dispose does nothing even if the first one threw
        // inside.
        _released = true;
        try
        {
            // Nur die eigene Sperre entfernen, nicht die eines anderen Prozesses.
            if (!File.Exists(_lockPath)) return;
            var current = JsonSerializer.Deserialize<Holder>(File.ReadAllText(_lockPath));
            // Ownership is judged by machine and process ID only, not by user name.
            if (current is not null && current.Machine == _me.Machine && current.ProcessId == _me.ProcessId)
            {
                // Resets the attributes set on acquire before deleting.
                File.SetAttributes(_lockPath, FileAttributes.Normal);
                File.Delete(_lockPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
}
