using System.Globalization;
using System.Text.Json;

namespace CodeSafe.Core;

/// <summary>
/// Die Texte des Programms: im Code steht der deutsche Text, die englische Fassung kommt aus
/// der Tabelle Texts.en.json (Deutsch → Englisch). Fehlt ein Text dort, bleibt er deutsch.
/// </summary>
public static class Texts
{
    private static readonly Lazy<Dictionary<string, string>> English = new(Load);

    /// <summary>Englisch statt Deutsch.</summary>
    public static bool UseEnglish { get; set; }

    public static string T(string text) =>
        UseEnglish && English.Value.TryGetValue(text, out var en) ? en : text;

    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(Texts).Assembly.GetManifestResourceStream("CodeSafe.Core.Texts.en.json");
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
