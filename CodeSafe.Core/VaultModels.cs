namespace CodeSafe.Core;

/// <summary>Parameters of the Argon2id key derivation. Lives in the file header.</summary>
public sealed record KdfParameters(int MemoryKiB, int Passes)
{
    /// <summary>Recommended defaults: 256 MiB, 3 passes.</summary>
    public static KdfParameters Default { get; } = new(MemoryKiB: 262_144, Passes: 3);

    /// <summary>
    /// Range bounds are 8 MiB to 2 GiB of memory and 1 to 64 passes.
    /// </summary>
    public const int MinMemoryKiB = 8 * 1024, MaxMemoryKiB = 2 * 1024 * 1024, MinPasses = 1, MaxPasses = 64;

    /// <summary>Refuses manipulated file headers with absurd parameters.</summary>
    public void Validate()
    {
        // Runs on header values before derivation, so a bad header fails with a format error
        // rather than a costly or failing derivation.
        if (MemoryKiB is < MinMemoryKiB or > MaxMemoryKiB || Passes is < MinPasses or > MaxPasses)
            throw new VaultFormatException(Texts.T("Die Schlüsselableitung im Dateikopf hat ungültige Werte."));
    }
}

/// <summary>
/// Not sealed; other format errors may derive from it.
/// </summary>
public class VaultFormatException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The master password does not match or the file was altered.</summary>
public sealed class WrongPasswordException() : Exception(Texts.T("Falsches Master-Passwort oder die Datei wurde verändert."));

/// <summary>Der ganze Tresor, wie er verschlüsselt in der Datei steht.</summary>
public sealed class Vault
{
    /// <summary>Ein Journal hält höchstens so viele Einträge und nichts, was älter als ein Jahr ist.</summary>
    public const int MaxJournal = 2000;

    public int ModelVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
    public List<Group> Groups { get; set; } = [];
    public List<Entry> Entries { get; set; } = [];
    public List<Tombstone> Deleted { get; set; } = [];
    public List<JournalEntry> Journal { get; set; } = [];

    /// <summary>Markiert den Tresor als jetzt geändert.</summary>
    public void Touch() => Modified = DateTimeOffset.UtcNow;

    public void PruneJournal(DateTimeOffset now)
    {
        Journal.RemoveAll(j => j.At < now.AddYears(-1));
        if (Journal.Count > MaxJournal) Journal = Journal.OrderBy(j => j.At).Skip(Journal.Count - MaxJournal).ToList();
    }

    /// <summary>Summe der Anhänge aller Einträge in Byte.</summary>
    public long AttachmentBytes() => Entries.Sum(e => e.Attachments.Sum(a => (long)a.Data.Length));

    /// <summary>Jeder Tag mit der Zahl seiner Einträge, nach Tag sortiert.</summary>
    public IReadOnlyList<(string Tag, int Count)> TagCounts() =>
        Entries.SelectMany(e => e.Tags).GroupBy(t => t)
            .Select(g => (g.Key, g.Count()))
            .OrderBy(t => t.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}

public sealed class Entry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? GroupId { get; set; }
    public string Title { get; set; } = "";
    public string Username { get; set; } = "";
    public ProtectedValue Password { get; set; } = new();
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>otpauth://-Link, leer ohne 2FA.</summary>
    public ProtectedValue Totp { get; set; } = new();
    public List<string> Tags { get; set; } = [];
    public bool Favorite { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
    public List<HistoryItem> PasswordHistory { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];
    public List<CustomField> Fields { get; set; } = [];

    /// <summary>Getrimmt, ohne leere und ohne doppelte Tags (Gross-/Kleinschreibung egal).</summary>
    public static List<string> NormalizeTags(IEnumerable<string> tags) =>
        tags.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

public sealed class Group
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Löschnotiz: dieses Objekt wurde zu diesem Zeitpunkt gelöscht.</summary>
public sealed class Tombstone
{
    public Guid Id { get; set; }
    public DateTimeOffset DeletedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class HistoryItem
{
    public ProtectedValue Password { get; set; } = new();
    public DateTimeOffset ChangedAt { get; set; }
}

public sealed class Attachment
{
    public string Name { get; set; } = "";
    public byte[] Data { get; set; } = [];
    public DateTimeOffset Added { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Ein Name, der sich gefahrlos als Datei speichern lässt.</summary>
    public static string CleanName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var clean = new string((Path.GetFileName((name ?? "").Replace('\\', '/')) ?? "")
            .Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.');
        return clean.Length == 0 ? Texts.T("Anhang") : clean;
    }
}

public sealed class CustomField
{
    public string Name { get; set; } = "";
    public ProtectedValue Value { get; set; } = new();
    public bool IsSecret { get; set; }
}

/// <summary>Ein geheimer Text; in der JSON-Abbildung des Tresors steht er als Text.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ProtectedValueConverter))]
public sealed class ProtectedValue(string value) : IEquatable<ProtectedValue>
{
    private readonly string _value = value ?? "";

    public ProtectedValue() : this("") { }

    public bool IsEmpty => _value.Length == 0;

    public string Reveal() => _value;

    public bool Equals(ProtectedValue? other) => other is not null && _value == other._value;
    public override bool Equals(object? obj) => Equals(obj as ProtectedValue);
    public override int GetHashCode() => _value.GetHashCode();

    private sealed class ProtectedValueConverter : System.Text.Json.Serialization.JsonConverter<ProtectedValue>
    {
        public override ProtectedValue Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
            new(reader.GetString() ?? "");

        public override void Write(System.Text.Json.Utf8JsonWriter writer, ProtectedValue value, System.Text.Json.JsonSerializerOptions options) =>
            writer.WriteStringValue(value._value);
    }
}

/// <summary>Ein Eintrag im Journal des Tresors: wer hat wann auf welchem Rechner was getan.</summary>
public sealed class JournalEntry
{
    /// <summary>Ersetzen Konto- und Rechnername (für die Hilfebilder).</summary>
    public static Func<string>? UserOverride { get; set; }
    public static Func<string>? MachineOverride { get; set; }

    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string User { get; set; } = UserOverride?.Invoke() ?? Environment.UserName;
    public string Machine { get; set; } = MachineOverride?.Invoke() ?? Environment.MachineName;
    public string Action { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Detail { get; set; } = "";
}
