using System.Security.Cryptography;

namespace CodeSafe.Core;

public enum StrengthLevel { VeryWeak, Weak, Medium, Strong, VeryStrong }

/// <summary>Grobe Einschätzung eines Passworts aus Länge und Zeichenarten.</summary>
public static class PasswordStrength
{
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwort", "qwerty", "qwertz", "hallo", "letmein", "iloveyou", "admin", "welcome", "abc123",
    };

    public static StrengthLevel Rate(string password)
    {
        // A single repeated character, a straight run like "123456" or "abcdef" and the best-known
        // passwords are guessed first, whatever their length.
        if (password.Distinct().Count() <= 1 || Common.Contains(password)
            || password.Zip(password.Skip(1)).All(p => p.Second == p.First + 1))
            return StrengthLevel.VeryWeak;

        // Bits as if each character were drawn at random from the kinds it uses.
        int pool = (password.Any(char.IsLower) ? 26 : 0) + (password.Any(char.IsUpper) ? 26 : 0)
                 + (password.Any(char.IsDigit) ? 10 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 33 : 0);
        var bits = password.Length * Math.Log2(pool);
        return bits switch
        {
            < 28 => StrengthLevel.VeryWeak,
            < 40 => StrengthLevel.Weak,
            < 60 => StrengthLevel.Medium,
            < 80 => StrengthLevel.Strong,
            _ => StrengthLevel.VeryStrong,
        };
    }
}

/// <summary>Zufällige Passwörter aus den gewählten Zeichenarten.</summary>
public static class PasswordGenerator
{
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ", Lower = "abcdefghijklmnopqrstuvwxyz", Digits = "0123456789",
        Symbols = "!#$%&()*+,-./:;<=>?@[]^_{|}~";

    /// <summary>Ein Passwort der gewünschten Länge mit mindestens einem Zeichen jeder gewählten Art; ohne Auswahl aus Kleinbuchstaben.</summary>
    public static string Generate(int length, bool upper, bool lower, bool digits, bool symbols)
    {
        var kinds = new List<string>();
        if (upper) kinds.Add(Upper);
        if (lower) kinds.Add(Lower);
        if (digits) kinds.Add(Digits);
        if (symbols) kinds.Add(Symbols);
        if (kinds.Count == 0) kinds.Add(Lower);

        var all = string.Concat(kinds);
        var chars = new char[Math.Max(0, length)];
        for (int i = 0; i < chars.Length; i++)
        {
            // The first characters take one of each kind; the shuffle below hides where they are.
            var from = i < kinds.Count ? kinds[i] : all;
            chars[i] = from[RandomNumberGenerator.GetInt32(from.Length)];
        }
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
