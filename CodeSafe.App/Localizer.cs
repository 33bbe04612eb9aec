using System.Globalization;
using CodeSafe.Core;

namespace CodeSafe.App;

/// <summary>Die Sprache des Programms; die Texte selbst kommen aus <see cref="Texts"/>.</summary>
public static class Localizer
{
    public static bool English => Texts.UseEnglish;

    /// <summary>«de», «en» oder «auto»: Englisch, ausser Windows spricht Deutsch.</summary>
    public static void Set(string language) => Texts.UseEnglish = language switch
    {
        "de" => false,
        "en" => true,
        _ => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName != "de",
    };

    public static string Localize(string text) => Texts.T(text);

    public static string Format(string format, params object?[] args) => Texts.F(format, args);
}
