namespace CodeSafe.Core;

/// <summary>Die Datei wurde inzwischen anderswo mit einem anderen Schlüssel gespeichert.</summary>
public sealed class VaultConflictException(string message) : Exception(message);

/// <summary>Ein geöffneter Tresor: Datei, Schlüssel und Sperre.</summary>
public sealed class VaultSession : IDisposable
{
    private VaultSession(string path, Vault vault) { FilePath = path; Vault = vault; }

    public string FilePath { get; }
    public Vault Vault { get; private set; }
    public bool UsesKeyFile { get; private set; }
    public int HardwareSlot { get; private set; }

    public static VaultSession Create(string path, string password, byte[]? keyFile, KdfParameters kdf, string name) => throw new NotImplementedException();

    public static VaultSession Open(string path, string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey = null) => throw new NotImplementedException();

    public void Save(bool backup) => throw new NotImplementedException();

    public bool VerifyMasterPassword(string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey) => throw new NotImplementedException();

    public void ChangeMasterPassword(string password, byte[]? keyFileIdentity, KdfParameters? kdfOverride = null, IChallengeResponseKey? hardwareKey = null) => throw new NotImplementedException();

    public void Dispose() { }
}

public static class KeyFile
{
    public static byte[] CreateNew(string path) => throw new NotImplementedException();

    public static void CopyChecked(byte[] data, string path) => throw new NotImplementedException();
}
