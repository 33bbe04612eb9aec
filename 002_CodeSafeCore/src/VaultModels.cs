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
