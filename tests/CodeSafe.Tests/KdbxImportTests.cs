// The KeePass files in Data/ (password of all three "Test-Passwort"); the generator scripts are not kept.
//
// kdbxweb-3.1-aes-salsa20.kdbx and kdbxweb-4-chacha20-argon2d.kdbx: npm kdbxweb 2.1.1, Argon2 through npm hash-wasm
// (CryptoEngine.setArgon2Impl). Kdbx.create, then for 3.1 db.setVersion(3) and header.keyEncryptionRounds = 1000
// (AES-256, AES-KDF, Salsa20-protected values); for 4 db.setKdf(Argon2d) with M = 64 KiB, I = 1 and
// header.dataCipherUuid = ChaCha20 (ChaCha20-protected values). Both: createRecycleBin(); group Finanzen/Bank with
// entry "Onlinebank" (user kunde1, password "alt-Passwort", pushHistory(), then password "neu-Passwort",
// URL https://bank.example, notes "Zeile 1\nZeile 2", tags Bank and Wichtig, protected field PIN = 1234,
// attachment beleg.txt = "Anhang-Inhalt", TOTP as field otp = otpauth://totp/Bank:kunde1?secret=JBSWY3DPEHPK3PXP&issuer=Bank
// in 3.1 and as field TimeOtp-Secret-Base32 = JBSWY3DPEHPK3PXP in 4); a root entry "Verweis" whose password is
// {REF:P@I:<hex uuid of Onlinebank>}; an entry "Geloescht" moved to the recycle bin by db.remove(); db.save().
//
// keepassxc-2.7.4-argon2id.kdbx: keepassxc-cli 2.7.4 (Debian package keepassxc) has no KDF option; its db-create
// writes KDBX 3.1 with AES-KDF. So kdbxweb wrote an empty KDBX 4 (AES-256, Argon2id, M = 1 MiB, I = 1), and
// keepassxc-cli filled and rewrote it (now KDBX 4.1, AES-256, Argon2id kept with a new salt, ChaCha20-protected
// values), the passwords read from stdin: mkdir Internet; mkdir Internet/Mail;
// add -u max@example.org --url https://mail.example.org --notes Postfach -p Internet/Mail/Webmail ("erstes-Passwort");
// edit -p Internet/Mail/Webmail ("zweites-Passwort"); add -p Altlast; rm Altlast (into the recycle bin);
// attachment-import Internet/Mail/Webmail anhang.txt (a file holding "Anhang von KeePassXC").
using System.Text;
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public class KdbxImportTests
{
    private const string Password = "Test-Passwort";

    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    private static (Vault Vault, KdbxImportResult Result) Import(string name)
    {
        var vault = new Vault();
        return (vault, KdbxImport.Import(vault, Data(name), Password, null));
    }

    private static string GroupOf(Vault vault, Entry entry) => vault.Groups.Single(g => g.Id == entry.GroupId).Name;

    [Fact]
    public void ImportsKeePassXcFile()
    {
        var (vault, result) = Import("keepassxc-2.7.4-argon2id.kdbx");

        Assert.Equal((1, 1, 1), (result.Imported, result.SkippedRecycleBin, result.AttachmentsImported));
        Assert.Equal(["Internet", "Internet/Mail"], result.CreatedGroups);
        var e = Assert.Single(vault.Entries);
        Assert.Equal(("Webmail", "Internet/Mail", "max@example.org", "https://mail.example.org", "Postfach"),
            (e.Title, GroupOf(vault, e), e.Username, e.Url, e.Notes));
        Assert.Equal("zweites-Passwort", e.Password.Reveal());
        Assert.Equal("erstes-Passwort", Assert.Single(e.PasswordHistory).Password.Reveal());
        var a = Assert.Single(e.Attachments);
        Assert.Equal(("anhang.txt", "Anhang von KeePassXC"), (a.Name, Encoding.UTF8.GetString(a.Data)));
    }

    // KDBX 3.1: AES-KDF, hashed blocks, Salsa20 values, attachments in Meta; the TOTP is an otp field kept as it is.
    [Fact]
    public void ImportsKdbx31File() =>
        AssertKdbxwebFile("kdbxweb-3.1-aes-salsa20.kdbx", "otpauth://totp/Bank:kunde1?secret=JBSWY3DPEHPK3PXP&issuer=Bank");

    // KDBX 4: Argon2d, ChaCha20 payload, HMAC blocks, inner header; TimeOtp-Secret-Base32 becomes a URI.
    [Fact]
    public void ImportsKdbx4ChaCha20File() =>
        AssertKdbxwebFile("kdbxweb-4-chacha20-argon2d.kdbx", "otpauth://totp/CodeSafe?secret=JBSWY3DPEHPK3PXP");

    private static void AssertKdbxwebFile(string name, string totp)
    {
        var (vault, result) = Import(name);

        Assert.Equal((2, 1, 1), (result.Imported, result.SkippedRecycleBin, result.AttachmentsImported));
        var e = vault.Entries.Single(x => x.Title == "Onlinebank");
        Assert.Equal(("Finanzen/Bank", "kunde1", "https://bank.example", "Zeile 1\nZeile 2"),
            (GroupOf(vault, e), e.Username, e.Url, e.Notes));
        Assert.Equal("neu-Passwort", e.Password.Reveal());
        Assert.Equal("alt-Passwort", Assert.Single(e.PasswordHistory).Password.Reveal());
        Assert.Equal(["Bank", "Wichtig"], e.Tags);
        Assert.Equal(totp, e.Totp.Reveal());
        var pin = Assert.Single(e.Fields);
        Assert.Equal(("PIN", "1234", true), (pin.Name, pin.Value.Reveal(), pin.IsSecret));
        var a = Assert.Single(e.Attachments);
        Assert.Equal(("beleg.txt", "Anhang-Inhalt"), (a.Name, Encoding.UTF8.GetString(a.Data)));

        var reference = vault.Entries.Single(x => x.Title == "Verweis");
        Assert.Null(reference.GroupId);
        Assert.Equal("neu-Passwort", reference.Password.Reveal());
        Assert.DoesNotContain(vault.Entries, x => x.Title == "Geloescht");
    }

    [Fact]
    public void RefusesWrongPasswordAndForeignFile()
    {
        // KDBX 3.1 finds a wrong password by the stream start bytes, KDBX 4 by the header HMAC.
        foreach (var name in new[] { "kdbxweb-3.1-aes-salsa20.kdbx", "keepassxc-2.7.4-argon2id.kdbx" })
        {
            var vault = new Vault();
            Assert.Throws<KdbxCredentialsException>(() => KdbxImport.Import(vault, Data(name), "falsch", null));
            Assert.Empty(vault.Entries);
        }
        Assert.Throws<VaultFormatException>(() =>
            KdbxImport.Import(new Vault(), Encoding.UTF8.GetBytes("Title,Password\nkeine,KeePass-Datei\n"), Password, null));
    }
}
