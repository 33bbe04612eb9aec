/*
 * Holds the program's user settings as one shared instance stored as a JSON file. Load chooses the
 * file location and replaces Current with the deserialized object. If reading or parsing fails, it
 * uses a fresh default instead, and it then clamps the two timing values. Save writes Current back
 * unless ReadOnly is set. The location is chosen by a write test in the program folder, falls back
 * to the roaming application-data folder, and is cached in _path for Save and Folder.
 */
using System.IO;
using System.Text.Json;

namespace CodeSafe.App;

/// <summary>
/// Einstellungen des Programms. Portabel: die Datei liegt standardmässig neben dem Programm.
/// Ist kein Schreibzugriff möglich (Programm in Program Files),
/// weicht sie nach %APPDATA%\CodeSafe aus.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Load replaces the whole instance, so callers should read settings through this property
    /// rather than keep an older reference.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();
    private static string? _path;

    public int AutoLockMinutes { get; set; } = 5;
    public int ClipboardSeconds { get; set; } = 20;
    public string Theme { get; set; } = "Dunkel";
    public string Language { get; set; } = "auto";
    public string? LastVaultPath { get; set; }
    public string? LastKeyFilePath { get; set; }
    public bool LockOnMinimize { get; set; }
    public string? DisclaimerAccepted { get; set; }

    /// <summary>Fensterbreite und -höhe (0 = noch nie gespeichert).</summary>
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    public static void Load()
    {
        _path = ResolvePath();
        try
        {
            // A missing file leaves the existing instance in place, which holds the defaults on
            // first load; a JSON document that is just null also yields defaults.
            if (File.Exists(_path))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Current = new();
        }
        // Clamping runs on every path, including after a parse failure, so hand-edited values such
        // as 0 or 1000 minutes become 1 and 240.
        Current.AutoLockMinutes = Math.Clamp(Current.AutoLockMinutes, 1, 240);
        Current.ClipboardSeconds = Math.Clamp(Current.ClipboardSeconds, 5, 300);
    }

    /// <summary>Wenn gesetzt, schreibt <see cref="Save"/> nichts.</summary>
    public static bool ReadOnly { get; set; }

    public static void Save()
    {
        if (ReadOnly)
            return;
        try
        {
            // A Save before any Load still resolves a path here.
            _path ??= ResolvePath();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static string Folder => Path.GetDirectoryName(_path ?? (_path = ResolvePath()))!;

    static string ResolvePath()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "CodeSafe.settings.json");
        try
        {
            // The test file gets a unique name so the check never overwrites anything; only a
            // failure to write or delete it selects the fallback folder.
            var test = Path.Combine(AppContext.BaseDirectory, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(test, "");
            File.Delete(test);
            return beside;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeSafe", "CodeSafe.settings.json");
        }
    }
}
