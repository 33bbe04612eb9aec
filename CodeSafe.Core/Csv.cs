/*
 * Imports password-manager CSV text into a Vault and exports a vault back to CSV. Import turns the
 * text into rows with Parse and finds each field's column by matching the trimmed, lowercased
 * first row against alias lists. It then builds one Entry per data row, reusing or creating groups
 * by name and counting rows it skips. Export writes a fixed eight-column header and passes every
 * cell through Quote, which puts an apostrophe before a leading formula character. Import's Get
 * removes that apostrophe, so exported values read back unchanged.
 */
using System.Text;

namespace CodeSafe.Core;

public sealed record ImportResult(int Imported, int Skipped, IReadOnlyList<string> CreatedGroups);

/// <summary>
/// CSV import/export for password managers. Understands the canonical CodeSafe export, KeePass/
/// KeePassXC ("Title","Username","Password","URL","Notes","TOTP"), 1Password, LastPass, Bitwarden
/// and RoboForm by matching English and German headers case-insensitively.
/// </summary>
public static class CsvTransfer
{
    /// <summary>
    /// Aliases are compared exactly after trimming and lowercasing, so a header like "e-mail"
    /// matches none of them. FindIndex picks the first header column that matches any alias.
    /// </summary>
    private static readonly string[] TitleCols = ["title", "name", "account", "eintrag", "titel"];
    private static readonly string[] UserCols = ["username", "user name", "login_username", "login name", "login", "benutzername", "benutzer", "email"];
    private static readonly string[] PasswordCols = ["password", "login_password", "passwort", "kennwort"];
    private static readonly string[] UrlCols = ["url", "login_uri", "web site", "website", "uri", "adresse"];
    private static readonly string[] NotesCols = ["notes", "note", "comments", "notizen", "bemerkungen", "extra"];
    private static readonly string[] TotpCols = ["totp", "login_totp", "otp", "otpauth", "2fa"];
    private static readonly string[] TagCols = ["tags", "tag", "schlagwörter", "labels"];
    private static readonly string[] GroupCols = ["group", "folder", "gruppe", "ordner", "grouping"];
    /// <summary>
    /// Quote prefixes a value starting with one of these characters, and Get strips that prefix
    /// again.
    /// </summary>
    private const string FormulaStart = "=+-@\t\r";

    public static ImportResult Import(Vault vault, string csvText)
    {
        var rows = Parse(csvText);
        // Empty text yields no rows, so nothing is imported and nothing is counted as skipped.
        if (rows.Count == 0) return new ImportResult(0, 0, []);

        var header = rows[0].Select(h => h.Trim().Trim('\uFEFF').ToLowerInvariant()).ToList();
        // Returns -1 for an absent column, and Get then gives an empty string for every row.
        int Col(string[] names) => header.FindIndex(h => names.Contains(h));

        int titleCol = Col(TitleCols), userCol = Col(UserCols), passwordCol = Col(PasswordCols), urlCol = Col(UrlCols);
        int notesCol = Col(NotesCols), groupCol = Col(GroupCols), totpCol = Col(TotpCols), tagCol = Col(TagCols);

        // A file with only, say, Title and URL columns is rejected here, before anything is added
        // to the vault.
        if (passwordCol < 0 && userCol < 0)
            throw new FormatException(Texts.T("Die CSV-Datei hat keine erkennbaren Spalten (z. B. «Title», «Username», «Password»)."));

        var createdGroups = new List<string>();
        var imported = 0;
        var skipped = 0;
        // All entries from one import share a single Created/Modified timestamp.
        var now = DateTimeOffset.UtcNow;

        foreach (var row in rows.Skip(1))
        {
            // Rows shorter than the header yield empty strings for missing cells instead of
            // throwing. The apostrophe that Quote puts before a formula character is removed.
            string Get(int index) => index < 0 || index >= row.Count ? string.Empty
                : row[index].Length > 1 && row[index][0] == '\'' && FormulaStart.Contains(row[index][1]) ? row[index][1..] : row[index];
            // Blank rows, such as one produced by an empty line, are dropped without counting as
            // skipped.
            if (row.All(string.IsNullOrWhiteSpace)) continue;

            var entry = new Entry
            {
                Title = Get(titleCol),
                Username = Get(userCol),
                Password = new ProtectedValue(Get(passwordCol)),
                Url = Get(urlCol),
                Notes = Get(notesCol),
                Tags = Entry.NormalizeTags(Get(tagCol).Split([';', ','], StringSplitOptions.RemoveEmptyEntries)),
                Created = now,
                Modified = now,
            };

            // TOTP is kept as given when it is an otpauth:// URI, otherwise stored as one.
            var spec = Totp.Parse(Get(totpCol));
            // When Totp.Parse returns null, the entry's Totp is left unset.
            if (spec is not null)
            {
                var raw = Get(totpCol).Trim();
                entry.Totp = new ProtectedValue(raw.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) ? raw : spec.ToUri());
            }

            if (string.IsNullOrWhiteSpace(entry.Title))
                entry.Title = TitleFromUrl(entry.Url) ?? entry.Username;
            // A row with only notes, for example, has no title after the fallbacks and no
            // password, so it is counted as skipped.
            if (string.IsNullOrWhiteSpace(entry.Title) && entry.Password.IsEmpty)
            {
                skipped++;
                continue;
            }

            var groupName = CleanGroup(Get(groupCol));
            if (groupName.Length > 0)
            {
                // New groups go straight into vault.Groups, so later rows with the same name in
                // any letter case reuse them. Each new name therefore appears once in
                // createdGroups.
                var group = vault.Groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.CurrentCultureIgnoreCase));
                if (group is null)
                {
                    group = new Group { Name = groupName };
                    vault.Groups.Add(group);
                    createdGroups.Add(groupName);
                }
                entry.GroupId = group.Id;
            }

            vault.Entries.Add(entry);
            imported++;
        }

        // The vault is touched only when at least one entry was added.
        if (imported > 0) vault.Touch();
        return new ImportResult(imported, skipped, createdGroups);
    }

    public static string Export(Vault vault)
    {
        var groupNames = vault.Groups.ToDictionary(g => g.Id, g => g.Name);
        var sb = new StringBuilder();
        // Each of these header names is in the matching alias list, so Import can read Export's
        // output.
        sb.AppendLine("Group,Title,Username,Password,URL,Notes,TOTP,Tags");
        foreach (var entry in vault.Entries.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // An entry with no GroupId, or with an Id that matches no group, exports an empty
            // Group cell.
            var group = entry.GroupId is { } id && groupNames.TryGetValue(id, out var name) ? name : string.Empty;
            sb.AppendJoin(',', new string[]
            {
                group, entry.Title, entry.Username, entry.Password.Reveal(), entry.Url, entry.Notes,
                entry.Totp.Reveal(), string.Join(";", entry.Tags),
            }.Select(Quote));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string CleanGroup(string raw)
    {
        // For example, "Root\\Database\\Bank\\" becomes "Root/Database/Bank/", loses "Root/" and
        // then "Database/", and is trimmed to "Bank". Deeper paths stay one flat name that
        // contains slashes.
        var name = raw.Trim().Replace('\\', '/');
        foreach (var prefix in new[] { "Root/", "Stamm/", "Datenbank/", "Database/" })
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                name = name[prefix.Length..];
        // A bare root name means no group, so the entry stays ungrouped.
        if (name is "Root" or "Stamm") name = string.Empty;
        return name.Trim('/');
    }

    private static string? TitleFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return Uri.TryCreate(url.Contains("://") ? url : "https://" + url, UriKind.Absolute, out var uri)
            ? uri.Host.Replace("www.", string.Empty)
            : url;
    }

    private static string Quote(string? value)
    {
        value ??= string.Empty;
        // A leading =, +, -, @ or a tab lets Excel interpret the cell as a formula (spreadsheet injection).
        if (value.Length > 0 && FormulaStart.Contains(value[0])) value = "'" + value;
        // Every cell is quoted and inner quotes are doubled. For example, =a"b becomes "'=a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    internal static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        if (string.IsNullOrEmpty(text)) return rows;

        // Semicolon-delimited exports (common with European locales) are detected from the header.
        var firstLine = text.Split('\n')[0];
        // The delimiter is a semicolon only when the first line has more semicolons than commas. A
        // tie, including none of either, picks a comma.
        char delimiter = firstLine.Count(c => c == ';') > firstLine.Count(c => c == ',') ? ';' : ',';

        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted cell adds one literal quote. Any other quote
                    // ends quoted mode.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(ch);
                continue;
            }
            // A quote opens quoted mode anywhere in a cell. Characters read before it stay in the
            // cell.
            if (ch == '"') { quoted = true; continue; }
            if (ch == delimiter) { row.Add(cell.ToString()); cell.Clear(); continue; }
            // A carriage return is dropped only outside quotes, so CRLF line ends work. Inside
            // quotes it is kept with the cell.
            if (ch == '\r') continue;
            if (ch == '\n')
            {
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = [];
                continue;
            }
            cell.Append(ch);
        }
        // Flushes a last line that has no trailing newline. After a final newline, both cell and
        // row are empty and nothing is added.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
