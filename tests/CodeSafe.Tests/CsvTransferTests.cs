/*
 * Checks CsvTransfer.Import against three export layouts and then the round trip through Export.
 * Import finds columns by header name and by delimiter, adds entries to the vault it is given,
 * creates groups from a folder or group column, and reports how many rows it imported and skipped.
 * ImportAll feeds all three texts into one vault, so both tests work on the same five entries.
 */
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public class CsvTransferTests
{
    // The header and quoting of a keepassxc-cli 2.7.4 "export -f csv".
    private const string KeePassXc =
        "\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\",\"TOTP\",\"Icon\",\"Last Modified\",\"Created\"\r\n" +
        "\"Root/Internet\",\"Webmail\",\"max@example.org\",\"pa\"\"ss,1\",\"https://mail.example.org\",\"Zeile 1\nZeile 2\"," +
        "\"otpauth://totp/Mail:max?secret=JBFHX9CSUMMI2IFV&issuer=Mail\",\"0\",\"2024-01-01T00:00:00Z\",\"2024-01-01T00:00:00Z\"\r\n" +
        "\"Root\",\"Router\",\"admin\",\"geheim\",\"\",\"\",\"\",\"0\",\"2024-01-01T00:00:00Z\",\"2024-01-01T00:00:00Z\"\r\n";

    // Bitwarden's export columns; the last row has neither title nor password and is skipped.
    private const string Bitwarden =
        "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
        "Mail,1,login,Postfach,,,0,https://post.example,anna,pw-anna,JBSW Y3DP EHPK 3PXP\n" +
        ",,login,,,,0,https://www.shop.example/login,kunde,pw-shop,\n" +
        ",,note,,nur eine Notiz,,0,,,,\n";

    // A semicolon-delimited export with German headers.
    private const string Semicolon = "Titel;Benutzername;Passwort;Schlagwörter\nNAS;root;pw-nas;\"Heim, Netz\"\n";

    private static Vault ImportAll()
    {
        var vault = new Vault();
        // The first text gives two entries and the semicolon text one; the second gives two plus
        // one skipped row.
        Assert.Equal((2, 0), Counts(CsvTransfer.Import(vault, KeePassXc)));
        Assert.Equal((2, 1), Counts(CsvTransfer.Import(vault, Bitwarden)));
        Assert.Equal((1, 0), Counts(CsvTransfer.Import(vault, Semicolon)));
        return vault;
    }

    private static (int, int) Counts(ImportResult r) => (r.Imported, r.Skipped);

    /// <summary>
    /// Single throws if a title is missing or appears twice, so each lookup also checks that the
    /// title is unique.
    /// </summary>
    private static Entry Get(Vault v, string title) => v.Entries.Single(e => e.Title == title);

    /// <summary>
    /// Null means the entry has no group, or its GroupId matches no group in the vault.
    /// </summary>
    private static string? GroupOf(Vault v, Entry e) => v.Groups.SingleOrDefault(g => g.Id == e.GroupId)?.Name;

    [Fact]
    public void ImportsKeePassXcBitwardenAndSemicolonFiles()
    {
        var vault = ImportAll();

        var mail = Get(vault, "Webmail");
        // The doubled quote and the comma inside one quoted field, and the line break inside the
        // notes, all survive parsing.
        Assert.Equal(("Internet", "max@example.org", "pa\"ss,1", "https://mail.example.org", "Zeile 1\nZeile 2"),
            (GroupOf(vault, mail), mail.Username, mail.Password.Reveal(), mail.Url, mail.Notes));
        Assert.Equal("otpauth://totp/Mail:max?secret=JBFHX9CSUMMI2IFV&issuer=Mail", mail.Totp.Reveal());
        // A group path of just Root maps to no group, while Root/Internet becomes a group named
        // Internet.
        Assert.Null(GroupOf(vault, Get(vault, "Router")));

        var post = Get(vault, "Postfach");
        Assert.Equal(("Mail", "anna", "pw-anna"), (GroupOf(vault, post), post.Username, post.Password.Reveal()));
        // A bare secret written with spaces in the totp column is turned into an otpauth URI with
        // the label CodeSafe, while a full URI is kept as given.
        Assert.Equal("otpauth://totp/CodeSafe?secret=JBFHX9CSUMMI2IFV", post.Totp.Reveal());
        // A row without a name takes its title from the login URI's host, with the www prefix
        // removed.
        Assert.Equal("kunde", Get(vault, "shop.example").Username);

        var nas = Get(vault, "NAS");
        Assert.Equal(("root", "pw-nas"), (nas.Username, nas.Password.Reveal()));
        // The quoted tag field is split at the comma and the space after it is trimmed.
        Assert.Equal(["Heim", "Netz"], nas.Tags);
    }

    [Fact]
    public void ExportThenImportKeepsEntries()
    {
        var vault = ImportAll();
        // Values starting with a minus or a plus must come back from export and import unchanged.
        vault.Entries.Add(new Entry { Title = "Bank", Password = new ProtectedValue("-pw+1"), Notes = "+49 30 1234" });
        var again = new Vault();
        CsvTransfer.Import(again, CsvTransfer.Export(vault));

        // Sorting by title with ordinal comparison lines up both lists whatever order the import
        // produced; tags are joined so they compare as one string.
        static object Shape(Vault v) => v.Entries.OrderBy(e => e.Title, StringComparer.Ordinal)
            .Select(e => (GroupOf(v, e), e.Title, e.Username, e.Password.Reveal(), e.Url, e.Notes, e.Totp.Reveal(), string.Join("|", e.Tags)))
            .ToList();
        Assert.Equal(Shape(vault), Shape(again));
    }

    [Fact]
    public void RefusesFileWithoutUserAndPasswordColumn() =>
        Assert.Throws<FormatException>(() => CsvTransfer.Import(new Vault(), "Title,URL,Notes\nA,https://a.example,x\n"));
}
