/*
 * Tests TOTP handling: a TotpSpec holds the secret, digits, period and algorithm and computes
 * codes with Code. Totp.Parse turns a URI or a bare secret into a spec, or returns null. ToUri
 * writes the spec back as a URI, and FromKeePass builds a URI from entry fields.
 */
using System.Text;
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public class TotpTests
{
    [Fact]
    public void MatchesRfc6238Vectors()
    {
        // RFC 6238 appendix B: eight digits, 30 s; the seed is "1234567890" repeated to 20, 32 and 64 bytes.
        static byte[] Seed(int length) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("1234567890", 7))[..length]);
        // Each algorithm gets the seed length its vectors use; all three use eight digits and a
        // 30-second period.
        var specs = new[]
        {
            new TotpSpec(Seed(20), 8, 30, TotpAlgorithm.Sha1),
            new TotpSpec(Seed(32), 8, 30, TotpAlgorithm.Sha256),
            new TotpSpec(Seed(64), 8, 30, TotpAlgorithm.Sha512),
        };
        // Times are Unix seconds; 20000000000 needs a long because it lies beyond the 32-bit
        // range.
        var vectors = new (long Time, string Sha1, string Sha256, string Sha512)[]
        {
            (59, "94287082", "46119246", "90693936"),
            (1111111109, "07081804", "68084774", "25091201"),
            (1111111111, "14050471", "67062674", "99943326"),
            (1234567890, "89005924", "91819424", "93441116"),
            (2000000000, "69279037", "90698825", "38618901"),
            (20000000000, "65353130", "77737706", "47863826"),
        };
        foreach (var v in vectors)
        {
            var at = DateTimeOffset.FromUnixTimeSeconds(v.Time);
            // For example, at time 59 with a 30-second period the counter is 59 / 30 = 1, and each
            // spec turns that counter into its eight-digit code.
            Assert.Equal((v.Sha1, v.Sha256, v.Sha512), (specs[0].Code(at), specs[1].Code(at), specs[2].Code(at)));
        }
    }

    [Fact]
    public void ParsesUriAndWritesItBack()
    {
        const string uri = "otpauth://totp/ACME%20Co:john%40example.com?secret=HXDMVJECJJWSRB3HWIZR4IFUGFTMXBOZ" +
                           "&issuer=ACME%20Co&algorithm=SHA256&digits=8&period=60";
        // The issuer before the colon and the account after it are percent-decoded.
        var spec = Totp.Parse(uri)!;
        Assert.Equal(("ACME Co", "john@example.com", 8, 60, TotpAlgorithm.Sha256),
            (spec.Issuer, spec.Account, spec.Digits, spec.Period, spec.Algorithm));
        Assert.Equal("HXDMVJECJJWSRB3HWIZR4IFUGFTMXBOZ", Totp.Base32Encode(spec.Secret));

        // ToUri escapes the colon in the label as %3A and writes the parameters as digits, period,
        // algorithm, so the text differs from the input while carrying the same settings.
        Assert.Equal("otpauth://totp/ACME%20Co%3Ajohn%40example.com?secret=HXDMVJECJJWSRB3HWIZR4IFUGFTMXBOZ" +
                     "&issuer=ACME%20Co&digits=8&period=60&algorithm=SHA256", spec.ToUri());
        var back = Totp.Parse(spec.ToUri())!;
        // Record equality compares the byte array by reference, so the parsed secret is swapped in
        // for the record comparison and the bytes are then compared by value on the next line.
        Assert.Equal(spec with { Secret = back.Secret }, back);
        Assert.Equal(spec.Secret, back.Secret);
    }

    [Fact]
    public void RefusesBadSecrets()
    {
        // Every text must make Parse return null rather than throw.
        Assert.All(new[]
        {
            "   ",                                                  // nothing
            "JBSWY3D",                                              // four bytes, under 40 bits
            "JBSWY3DP!HPK3PXP",                                     // not Base32
            "otpauth://hotp/A?secret=JBFHX9CSUMMI2IFV&counter=1",   // counter-based
            "otpauth://totp/A?issuer=A",                            // no secret
            "otpauth://totp/A?secret=JBFHX9CSUMMI2IFV&digits=5",    // too few digits
            "otpauth://totp/A?secret=JBFHX9CSUMMI2IFV&period=0",    // no period
            "key=JBFHX9CSUMMI2IFV&size=11",                         // too many digits
        }, text => Assert.Null(Totp.Parse(text)));
    }

    [Fact]
    public void ReadsKeePassFields()
    {
        const string plain = "otpauth://totp/CodeSafe?secret=JBFHX9CSUMMI2IFV";
        // Turns the pairs into a dictionary with nullable values, the shape FromKeePass takes.
        string? From(params (string Key, string Value)[] fields) =>
            Totp.FromKeePass(fields.ToDictionary(f => f.Key, f => (string?)f.Value));

        Assert.Equal("otpauth://totp/X?secret=JBFHX9CSUMMI2IFV", From(("otp", "otpauth://totp/X?secret=JBFHX9CSUMMI2IFV")));
        // A lower-case secret with spaces is upper-cased, stripped of spaces and wrapped in the
        // default URI.
        Assert.Equal(plain, From(("otp", "jbsw y3dp ehpk 3pxp")));
        // Settings other than the defaults are appended, and HMAC-SHA-256 becomes
        // algorithm=SHA256.
        Assert.Equal(plain + "&digits=8&period=60&algorithm=SHA256", From(("TimeOtp-Secret-Base32", "JBFHX9CSUMMI2IFV"),
            ("TimeOtp-Length", "8"), ("TimeOtp-Period", "60"), ("TimeOtp-Algorithm", "HMAC-SHA-256")));
        Assert.Equal(plain, From(("TimeOtp-Secret-Hex", "48 65 6c 6c 6f 21 de ad be ef")));
        // A plain TimeOtp-Secret is taken as text bytes and re-encoded as Base32.
        Assert.Equal("otpauth://totp/CodeSafe?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", From(("TimeOtp-Secret", "12345678901234567890")));
        Assert.Equal(plain, From(("TimeOtp-Secret-Base64", "SGMqaS0m5e0+0y==")));
        // The settings read period;digits: 30 is the default period and is left out, while 8
        // digits is appended.
        Assert.Equal(plain + "&digits=8", From(("TOTP Seed", "JBFHX9CSUMMI2IFV"), ("TOTP Settings", "30;8")));
        // A non-numeric digits part makes the whole result null, not a partial URI.
        Assert.Null(From(("TOTP Seed", "JBFHX9CSUMMI2IFV"), ("TOTP Settings", "30;S")));
        // Without any OTP field the result is null.
        Assert.Null(From(("Title", "ohne 2FA")));
    }
}
