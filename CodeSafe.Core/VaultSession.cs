using System.Security.Cryptography;

namespace CodeSafe.Core;

/// <summary>Die Datei wurde inzwischen anderswo mit einem anderen Schlüssel gespeichert.</summary>
public sealed class VaultConflictException(string message) : Exception(message);

/// <summary>Ein geöffneter Tresor: Datei, Schlüssel und Sperre.</summary>
/// <remarks>
/// Die Sitzung hält den Schlüsselblock und den Datenschlüssel der Datei. Beim Speichern bleibt der
/// Schlüsselblock gleich, nur die Nonce des Datentexts ist neu; erst ein neues Master-Passwort baut
/// einen neuen Block um denselben Datenschlüssel.
/// </remarks>
public sealed class VaultSession : IDisposable
{
    private VaultSession(string path, Vault vault) { FilePath = path; Vault = vault; }

    public string FilePath { get; }
    public Vault Vault { get; private set; }
    public bool UsesKeyFile { get; private set; }
    public int HardwareSlot { get; private set; }

    private byte[] _keyBlock = [];
    private byte[] _dataKey = [];
    /// <summary>SHA-256 der Bytes, die diese Sitzung zuletzt gelesen oder geschrieben hat.</summary>
    private byte[] _lastHash = [];
    private VaultLock? _lock;

    /// <summary>Legt einen neuen Tresor an, schreibt ihn sofort und sperrt ihn wie einen geöffneten.</summary>
    public static VaultSession Create(string path, string password, byte[]? keyFile, KdfParameters kdf, string name)
    {
        var salt = RandomNumberGenerator.GetBytes(VaultFormat.SaltSize);
        var dataKey = RandomNumberGenerator.GetBytes(VaultFormat.KeySize);
        var session = new VaultSession(Path.GetFullPath(path), new Vault { Name = name })
        {
            _keyBlock = BuildKeyBlock(password, keyFile, null, kdf, salt, dataKey),
            _dataKey = dataKey,
            UsesKeyFile = keyFile is not null,
        };
        // A new vault replaces whatever lies at the path, so nothing on disk is merged here.
        session.Write(VaultFormat.EncryptPayload(session._keyBlock, dataKey, session.Vault));
        session._lock = VaultLock.Acquire(session.FilePath);
        return session;
    }

    /// <summary>
    /// Öffnet einen Tresor. Verlangt der Kopf einen Hardware-Schlüssel und ist keiner angegeben,
    /// kommt eine <see cref="HardwareKeyRequiredException"/> mit dem Platz.
    /// </summary>
    public static VaultSession Open(string path, string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey = null)
    {
        var fullPath = Path.GetFullPath(path);
        var file = File.ReadAllBytes(fullPath);
        // ReadKdf turns away files that are no vault before anything is derived.
        VaultFormat.ReadKdf(file);
        var dataKey = Unwrap(file, password, keyFile, hardwareKey);
        Vault vault;
        try { vault = VaultFormat.DecryptPayload(file, dataKey); }
        catch { CryptographicOperations.ZeroMemory(dataKey); throw; }

        return new VaultSession(fullPath, vault)
        {
            _keyBlock = file[..VaultFormat.PayloadNonceOffset],
            _dataKey = dataKey,
            _lastHash = SHA256.HashData(file),
            _lock = VaultLock.Acquire(fullPath),
            UsesKeyFile = keyFile is not null,
            HardwareSlot = VaultFormat.HardwareSlot(file),
        };
    }

    /// <summary>
    /// Speichert den Tresor. Hat sich die Datei seit dem letzten Lesen oder Schreiben geändert, werden
    /// beide Stände zuerst zusammengeführt; <see cref="Vault"/> ist danach der gemischte Stand.
    /// </summary>
    public void Save(bool backup) => SaveWith(_keyBlock, backup);

    /// <summary>Ob Passwort, Schlüsseldatei und Hardware-Schlüssel den aktuellen Schlüsselblock öffnen.</summary>
    public bool VerifyMasterPassword(string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey)
    {
        try
        {
            CryptographicOperations.ZeroMemory(Unwrap(_keyBlock, password, keyFile, hardwareKey));
            return true;
        }
        catch (Exception ex) when (ex is WrongPasswordException or HardwareKeyRequiredException) { return false; }
    }

    /// <summary>
    /// Neuer Schlüsselblock (neues Salz) um denselben Datenschlüssel, sofort gespeichert. Die alte Datei
    /// kommt vorher in den Backup-Ordner und öffnet sich weiter mit den alten Zugangsdaten.
    /// </summary>
    public void ChangeMasterPassword(string password, byte[]? keyFileIdentity, KdfParameters? kdfOverride = null, IChallengeResponseKey? hardwareKey = null)
    {
        var kdf = kdfOverride ?? VaultFormat.ParseKdf(_keyBlock).Kdf;
        var salt = RandomNumberGenerator.GetBytes(VaultFormat.SaltSize);
        var keyBlock = BuildKeyBlock(password, keyFileIdentity, hardwareKey, kdf, salt, _dataKey);
        SaveWith(keyBlock, backup: true);
        _keyBlock = keyBlock;
        UsesKeyFile = keyFileIdentity is not null;
        HardwareSlot = VaultFormat.HardwareSlot(keyBlock);
    }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
        CryptographicOperations.ZeroMemory(_dataKey);
    }

    /// <summary>Öffnet den Schlüsselblock am Anfang von <paramref name="file"/> und gibt den Datenschlüssel zurück.</summary>
    private static byte[] Unwrap(ReadOnlySpan<byte> file, string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey)
    {
        var (kdf, salt) = VaultFormat.ParseKdf(file);
        var slot = VaultFormat.HardwareSlot(file);
        if (slot != 0 && hardwareKey is null) throw new HardwareKeyRequiredException(slot);
        // The header decides whether a hardware answer is part of the secret; a key offered for a
        // vault without a slot is not asked.
        var passwordKey = PasswordKey(password, keyFile, slot == 0 ? null : hardwareKey, kdf, salt);
        try { return VaultFormat.UnwrapDataKey(file, passwordKey); }
        finally { CryptographicOperations.ZeroMemory(passwordKey); }
    }

    /// <summary>Baut einen Schlüsselblock für diese Zugangsdaten; der Hardware-Schlüssel antwortet auf das neue Salz.</summary>
    private static byte[] BuildKeyBlock(string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey, KdfParameters kdf, byte[] salt, byte[] dataKey)
    {
        var passwordKey = PasswordKey(password, keyFile, hardwareKey, kdf, salt);
        try { return VaultFormat.BuildKeyBlock(kdf, salt, passwordKey, dataKey, hardwareKey?.Slot ?? 0); }
        finally { CryptographicOperations.ZeroMemory(passwordKey); }
    }

    /// <summary>Der Schlüssel, der den Datenschlüssel umhüllt, aus Passwort, Schlüsseldatei und Hardware-Antwort abgeleitet.</summary>
    private static byte[] PasswordKey(string password, byte[]? keyFile, IChallengeResponseKey? hardwareKey, KdfParameters kdf, byte[] salt)
    {
        var response = hardwareKey is null ? null : HardwareKeyChallenge.Ask(hardwareKey, salt);
        var secret = VaultFormat.ComposeSecret(password, keyFile, response);
        try { return VaultFormat.DeriveKey(secret, salt, kdf); }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            if (response is not null) CryptographicOperations.ZeroMemory(response);
        }
    }

    /// <summary>Führt mit dem Stand auf der Platte zusammen, legt ggf. ein Backup an und schreibt mit <paramref name="keyBlock"/>.</summary>
    private void SaveWith(byte[] keyBlock, bool backup)
    {
        var onDisk = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        if (onDisk is not null && !SHA256.HashData(onDisk).AsSpan().SequenceEqual(_lastHash))
        {
            // Only a copy with this session's key block can be decrypted and merged; anything else
            // was re-keyed elsewhere and must not be overwritten.
            if (onDisk.Length < VaultFormat.PayloadNonceOffset || !onDisk.AsSpan(0, VaultFormat.PayloadNonceOffset).SequenceEqual(_keyBlock))
                throw new VaultConflictException(Texts.T("Die Tresordatei wurde inzwischen anderswo mit einem anderen Master-Passwort oder Schlüssel gespeichert. Ihre Änderungen wurden nicht gespeichert; bitte den Tresor neu öffnen."));
            Vault = VaultMerger.Merge(Vault, VaultFormat.DecryptPayload(onDisk, _dataKey));
        }
        if (backup && onDisk is not null)
        {
            var folder = Path.Combine(Path.GetDirectoryName(FilePath)!, "Backup");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(FilePath) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + Path.GetExtension(FilePath);
            File.WriteAllBytes(Path.Combine(folder, name), onDisk);
        }
        Write(VaultFormat.EncryptPayload(keyBlock, _dataKey, Vault));
    }

    /// <summary>Schreibt erst eine Temp-Datei im selben Ordner und ersetzt den Tresor erst, wenn sie vollständig ist.</summary>
    private void Write(byte[] file)
    {
        var temp = FilePath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(file);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, FilePath, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        _lastHash = SHA256.HashData(file);
    }
}

/// <summary>Schlüsseldateien: zufällige Bytes, die neben dem Master-Passwort zum Öffnen nötig sind.</summary>
public static class KeyFile
{
    /// <summary>Legt eine neue Schlüsseldatei mit 64 Zufallsbytes an; eine vorhandene Datei wird nicht überschrieben.</summary>
    public static byte[] CreateNew(string path)
    {
        var data = RandomNumberGenerator.GetBytes(64);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        stream.Write(data);
        stream.Flush(flushToDisk: true);
        return data;
    }

    /// <summary>Schreibt eine Kopie und liest sie zur Prüfung zurück.</summary>
    public static void CopyChecked(byte[] data, string path)
    {
        File.WriteAllBytes(path, data);
        if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(data))
            throw new IOException(Texts.F("Die Kopie unter {0} stimmt nicht mit der Schlüsseldatei überein.", path));
    }
}
