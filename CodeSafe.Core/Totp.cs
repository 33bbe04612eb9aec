/*
 * Turns 2FA secrets from otpauth URIs, KeeTrayTOTP "key=" strings, plain Base32 or KeePass custom
 * fields into a TotpSpec, and computes the time-based codes. Parse and FromKeePass decode the
 * secret, then hand it to Make, which checks the secret length, digits and period and maps the
 * algorithm name. Code hashes a time counter with HMAC and truncates the result to decimal digits.
 * ToUri writes the spec back through Base32Encode, so FromKeePass returns either an otpauth URI or
 * null.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CodeSafe.Core;

/// <summary>
/// Selects the HMAC used by Code; Sha1 is the default, and ToUri leaves it out of the URI.
/// </summary>
public enum TotpAlgorithm { Sha1, Sha256, Sha512 }

/// <summary>TOTP per RFC 6238: HMAC-based decimal one-time codes.</summary>
public sealed record TotpSpec(byte[] Secret, int Digits = 6, int Period = 30,
    TotpAlgorithm Algorithm = TotpAlgorithm.Sha1, string Issuer = "", string Account = "")
{
    /// <summary>
    /// The counter is the Unix time divided by Period and rounded down, written as 8 big-endian
    /// bytes. For example, at 59 seconds with a 30-second period the counter is 1.
    /// </summary>
    public string Code(DateTimeOffset at)
    {
        ulong counter = (ulong)(at.ToUnixTimeSeconds() / Period);
        Span<byte> counterBytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(counterBytes, counter);
        byte[] hash = Algorithm switch
        {
            TotpAlgorithm.Sha256 => HMACSHA256.HashData(Secret, counterBytes),
            TotpAlgorithm.Sha512 => HMACSHA512.HashData(Secret, counterBytes),
            _ => HMACSHA1.HashData(Secret, counterBytes)
        };
        // Dynamic truncation per RFC 4226 §5.4.
        int offset = hash[^1] & 0x0F;
        // The offset is at most 15, so bytes offset to offset+3 fit even in the 20-byte SHA-1
        // hash. Masking with 0x7F clears the sign bit, which keeps truncated non-negative.
        int truncated = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16)
                      | (hash[offset + 2] << 8) | hash[offset + 3];
        // With Digits 6, mod is 1,000,000: 1234567890 becomes 567890, and the format "000000" pads
        // 42 to "000042".
        int mod = (int)Math.Pow(10, Digits);
        return (truncated % mod).ToString(new string('0', Digits));
    }

    /// <summary>How many seconds the current code still has.</summary>
    public int SecondsLeft(DateTimeOffset at) => Period - (int)(at.ToUnixTimeSeconds() % Period);

    /// <summary>The otpauth:// URI of this spec (for QR export).</summary>
    public string ToUri()
    {
        // The whole label is escaped, so the colon becomes %3A. Parse unescapes the path again
        // before it splits on the colon.
        string label = Uri.EscapeDataString(Issuer.Length > 0 ? $"{Issuer}:{Account}" : Account.Length > 0 ? Account : "CodeSafe");
        string uri = $"otpauth://totp/{label}?secret={Totp.Base32Encode(Secret)}";
        if (Issuer.Length > 0) uri += $"&issuer={Uri.EscapeDataString(Issuer)}";
        // Only values that differ from the defaults are written. These are the same defaults Make
        // falls back to, so a round trip through Parse keeps the spec.
        if (Digits != 6) uri += $"&digits={Digits}";
        if (Period != 30) uri += $"&period={Period}";
        if (Algorithm != TotpAlgorithm.Sha1) uri += $"&algorithm={Algorithm.ToString().ToUpperInvariant()}";
        return uri;
    }
}

public static class Totp
{
    /// <summary>
    /// This is the RFC 4648 Base32 alphabet; a character's index is its 5-bit value.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Parses an otpauth URI, a plain Base32 secret or KeeTrayTOTP's key=… string.</summary>
    public static TotpSpec? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        try
        {
            if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(text);
                if (!string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase)) return null; // no HOTP
                var q = ParseQuery(uri.Query);
                if (!q.TryGetValue("secret", out string? secret)) return null;
                string label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                // An explicit issuer parameter wins over the label prefix. For example, the label
                // "Example:bob" gives issuer "Example" and account "bob".
                string issuer = q.GetValueOrDefault("issuer") ?? (label.Contains(':') ? label[..label.IndexOf(':')] : "");
                string account = label.Contains(':') ? label[(label.IndexOf(':') + 1)..].Trim() : label;
                return Make(Base32Decode(secret), q.GetValueOrDefault("digits"), q.GetValueOrDefault("period"),
                            q.GetValueOrDefault("algorithm"), issuer, account);
            }
            if (text.StartsWith("key=", StringComparison.OrdinalIgnoreCase))
            {
                // If the key parameter is missing, q["key"] throws KeyNotFoundException, which the
                // catch below turns into null.
                var q = ParseQuery(text);
                return Make(Base32Decode(q["key"]), q.GetValueOrDefault("size"), q.GetValueOrDefault("step"),
                            q.GetValueOrDefault("otpHashMode"), "", "");
            }
            // Plain secret; accept unpadded, spaced or otherwise formatted Base32.
            return Make(Base32Decode(text), null, null, null, "", "");
        }
        catch (Exception ex) when (ex is FormatException or KeyNotFoundException or OverflowException) { return null; }
    }

    private static TotpSpec? Make(byte[] secret, string? digits, string? period, string? algorithm, string issuer, string account)
    {
        // Secrets shorter than 5 bytes (40 bits) are rejected.
        if (secret.Length < 5) return null;                      // at least 40 bits
        // Missing or unparsable values fall back to 6 digits and 30 seconds. Parsable values
        // outside the allowed ranges reject the spec: "abc" gives 6, but "12" gives null.
        int d = int.TryParse(digits, out var dv) ? dv : 6;
        int p = int.TryParse(period, out var pv) ? pv : 30;
        if (d is < 6 or > 10 || p is < 1 or > 3600) return null;
        // "HMAC-SHA-256" becomes "SHA256". Any unknown name, and null, maps to Sha1.
        var alg = (algorithm ?? "").ToUpperInvariant().Replace("HMAC-", "").Replace("-", "") switch
        {
            "SHA256" => TotpAlgorithm.Sha256,
            "SHA512" => TotpAlgorithm.Sha512,
            _ => TotpAlgorithm.Sha1
        };
        return new TotpSpec(secret, d, p, alg, issuer, account);
    }

    /// <summary>Extracts the 2FA secret out of a KeePass entry's custom fields and builds an otpauth URI from it.</summary>
    public static string? FromKeePass(IReadOnlyDictionary<string, string?> fields)
    {
        // Returns the trimmed value, or null when the field is missing or blank.
        string? Str(string key) => fields.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        // Plain "otp" field.
        if (Str("otp") is { } otp && Parse(otp) is { } spec) return otp.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) ? otp : spec.ToUri();
        // KeePassOTP.
        byte[]? secret = null;
        // The first field present wins. If it fails to decode, the other encodings are not tried,
        // and the code goes on to the KeeTrayTOTP fields.
        if (Str("TimeOtp-Secret-Base32") is { } b32)
            secret = TryDecode(() => Base32Decode(b32));
        else if (Str("TimeOtp-Secret-Hex") is { } hex)
            secret = TryDecode(() => Convert.FromHexString(hex.Replace(" ", "")));
        else if (Str("TimeOtp-Secret") is { } txt) // Raw UTF-8 string.
            secret = Encoding.UTF8.GetBytes(txt);
        else if (Str("TimeOtp-Secret-Base64") is { } b64)
            secret = TryDecode(() => Convert.FromBase64String(b64));
        // When Make rejects the secret, the result is null and KeeTrayTOTP is not tried.
        if (secret is not null)
            return Make(secret, Str("TimeOtp-Length"), Str("TimeOtp-Period"), Str("TimeOtp-Algorithm"), "", "")?.ToUri();
        // KeeTrayTOTP: TOTP Seed (Base32) + settings like "30;6" or "30;S".
        if (Str("TOTP Seed") is { } seed)
        {
            string? period = null, digits = null;
            if (Str("TOTP Settings") is { } settings)
            {
                // "30;6" gives period "30" and digits "6". "30" alone leaves digits null, so Make
                // uses 6.
                var parts = settings.Split(';');
                period = parts.ElementAtOrDefault(0);
                string? second = parts.ElementAtOrDefault(1);
                if (second == "S") return null; // Steam codes are not plain TOTP
                digits = second;
            }
            if (TryDecode(() => Base32Decode(seed)) is { } seedSecret)
                return Make(seedSecret, digits, period, null, "", "")?.ToUri();
        }
        return null;
    }

    /// <summary>
    /// Only FormatException becomes null; other exceptions propagate.
    /// </summary>
    private static byte[]? TryDecode(Func<byte[]> f) { try { return f(); } catch (FormatException) { return null; } }

    /// <summary>
    /// Keys are case-insensitive, and a later duplicate overwrites an earlier one. Pairs with no
    /// '=' or an empty key are dropped. '+' turns into a space only in values, before unescaping.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = pair.IndexOf('=');
            if (i > 0) dict[Uri.UnescapeDataString(pair[..i])] = Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
        }
        return dict;
    }

    /// <summary>
    /// Whitespace, '-' and '=' are ignored and case does not matter. Each character adds 5 bits,
    /// and a byte is emitted once 8 are pending. Leftover bits are dropped: 8 characters give 40
    /// bits, or 5 bytes, while 5 characters give 25 bits, or 3 bytes with 1 bit lost.
    /// </summary>
    public static byte[] Base32Decode(string text)
    {
        string s = new(text.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '=').ToArray());
        // Parse and TryDecode turn this FormatException into null.
        if (s.Length == 0) throw new FormatException(Texts.T("Leerer Schlüssel."));
        var output = new List<byte>(s.Length * 5 / 8);
        int buffer = 0, bitsLeft = 0;
        foreach (char c0 in s.ToUpperInvariant())
        {
            int v = Alphabet.IndexOf(c0);
            if (v < 0) throw new FormatException(Texts.T("Ungültiges Zeichen im 2FA-Schlüssel."));
            buffer = (buffer << 5) | v;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                // The higher bits of buffer are never used; the byte cast keeps only the low 8.
                output.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }
        return [.. output];
    }

    /// <summary>
    /// Emits 5 bits per character and pads the last group with zero bits, without '='. One byte
    /// gives 8 bits, so 2 characters; 5 bytes give exactly 8 characters.
    /// </summary>
    public static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bitsLeft = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5) { sb.Append(Alphabet[(buffer >> (bitsLeft - 5)) & 31]); bitsLeft -= 5; }
        }
        if (bitsLeft > 0) sb.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
        return sb.ToString();
    }
}
