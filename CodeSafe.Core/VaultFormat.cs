using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace CodeSafe.Core;

/// <summary>Zusammensetzung und Ver- bzw. Entschlüsselung einer .codesafe-Datei.</summary>
/// <remarks>
/// Die Datei enthält zwei AEAD-Umschläge: den ersten mit einem passwortgebundenen Schlüssel, der
/// den zufälligen Datenschlüssel trägt, den zweiten mit dem Datenschlüssel, der die verpackte
/// Datenbank trägt. Der Datentext bekommt einen Nachweis, dass die Datei ganz und unverändert ist.
/// </remarks>
public static class VaultFormat
{
    public static ReadOnlySpan<byte> Magic => "CSAFE\x1A\r\n"u8;

    public const ushort FormatVersion = 1;

    /// <summary>Argon2id.</summary>
    public const byte KdfArgon2id = 1;

    /// <summary>Bits des Verfahrensbytes für das Verfahren selbst.</summary>
    internal const byte KdfIdMask = 0x3F;

    /// <summary>Bits des Verfahrensbytes für die belegten Hardware-Plätze.</summary>
    internal const byte FlagHardwareSlot1 = 0x40;
    internal const byte FlagHardwareSlot2 = 0x80;

    internal const int SaltSize = 16;
    internal const int KeySize = 32;
    internal const int NonceSize = 24;
    internal const int TagSize = 16;

    /// <summary>Beginn der Nonce, mit der der Datenschlüssel umhüllt wird.</summary>
    internal const int KeyBlockOffset = 35;
    internal const int WrappedKeyOffset = KeyBlockOffset + NonceSize;               // 59
    internal const int PayloadNonceOffset = WrappedKeyOffset + KeySize + TagSize;   // 107
    internal const int HeaderSize = PayloadNonceOffset + NonceSize;                 // 131

    private static readonly AeadAlgorithm Aead = AeadAlgorithm.XChaCha20Poly1305;

    /// <summary>Der Datentext wird auf ganze 4 KB aufgefüllt, damit seine genaue Größe nicht sichtbar wird.</summary>
    internal const int PaddingBlock = 4096;

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Leitet mit Argon2id den Schlüssel aus dem zusammengesetzten Geheimnis ab.</summary>
    public static byte[] DeriveKey(ReadOnlySpan<byte> passwordUtf8, ReadOnlySpan<byte> salt, KdfParameters kdf)
    {
        kdf.Validate();
        var algo = PasswordBasedKeyDerivationAlgorithm.Argon2id(new Argon2Parameters
        {
            DegreeOfParallelism = 1,
            MemorySize = kdf.MemoryKiB,
            NumberOfPasses = kdf.Passes,
        });
        // Parallelism is fixed at 1 and is not stored in the file, so changing it would make
        // existing files underivable.
        return algo.DeriveBytes(passwordUtf8, salt, KeySize);
    }

    /// <summary>Das Geheimnis, aus dem der Schlüssel abgeleitet wird: das Passwort, mit einer Schlüsseldatei und/oder einer Hardware-Antwort verkettet.</summary>
    /// <remarks>
    /// Das Passwort wird in seiner UTF-8-Abbildung (NFC) genutzt, die Schlüsseldatei geht nur über ihre
    /// SHA-256-Prüfsumme ein. Damit hängt die Prüfsumme vom Inhalt der Datei ab und nicht von ihrem Pfad.
    /// </remarks>
    public static byte[] ComposeSecret(string password, byte[]? keyFile, byte[]? hardwareResponse = null)
    {
        // NFC keeps the same typed password producing the same bytes regardless of how the input
        // method composed accented characters.
        var passwordBytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC));
        // Without extras the secret is just the password bytes, so password-only vaults depend on
        // nothing else.
        if (keyFile is null && hardwareResponse is null) return passwordBytes;

        var keyFileHash = keyFile is null ? null : SHA256.HashData(keyFile);
        try
        {
            var composed = new byte[passwordBytes.Length
                + (keyFileHash is null ? 0 : 1 + keyFileHash.Length)
                + (hardwareResponse is null ? 0 : 1 + hardwareResponse.Length)];
            passwordBytes.CopyTo(composed, 0);
            var at = passwordBytes.Length;
            if (keyFileHash is not null)
            {
                // Distinct separator bytes keep "password + key file" and "password + hardware
                // response" from composing to the same bytes. The key file part is always a
                // 32-byte hash, so where the hardware part starts is fixed.
                composed[at++] = 31; // Trenner vor der Prüfsumme der Schlüsseldatei
                keyFileHash.CopyTo(composed, at);
                at += keyFileHash.Length;
            }
            if (hardwareResponse is not null)
            {
                composed[at++] = 30; // Trenner vor der Hardware-Antwort
                hardwareResponse.CopyTo(composed, at);
            }
            return composed;
        }
        finally
        {
            // The intermediates are wiped. The returned array belongs to the caller, who is
            // responsible for clearing it.
            CryptographicOperations.ZeroMemory(passwordBytes);
            if (keyFileHash is not null) CryptographicOperations.ZeroMemory(keyFileHash);
        }
    }

    /// <summary>Welcher Hardware-Platz in einem geöffneten Schlüsselblock geführt wird (1 oder 2); ohne Hardware in keinem von beiden.</summary>
    internal static int HardwareSlot(ReadOnlySpan<byte> keyBlock) =>
        (keyBlock[10] & FlagHardwareSlot2) != 0 ? 2 :
        (keyBlock[10] & FlagHardwareSlot1) != 0 ? 1 : 0;

    /// <summary>Der 107 Byte lange Schlüsselblock mit dem mit diesem Passwort verschlüsselten Datenschlüssel.</summary>
    internal static byte[] BuildKeyBlock(KdfParameters kdf, byte[] salt, byte[] passwordKey, byte[] dataKey, int hardwareSlot = 0)
    {
        // Byte layout: magic 0–7, version 8–9, KDF byte 10, memory KiB 11–14, passes 15–18, salt
        // 19–34, wrap nonce 35–58, wrapped key plus tag 59–106.
        var keyBlock = new byte[PayloadNonceOffset]; // 107 Byte; die Nonce des Datentexts folgt beim Verschlüsseln der Nutzdaten
        Magic.CopyTo(keyBlock);
        BinaryPrimitives.WriteUInt16LittleEndian(keyBlock.AsSpan(8), FormatVersion);
        keyBlock[10] = (byte)(KdfArgon2id | hardwareSlot switch
        {
            1 => FlagHardwareSlot1,
            2 => FlagHardwareSlot2,
            _ => 0,
        });
        BinaryPrimitives.WriteInt32LittleEndian(keyBlock.AsSpan(11), kdf.MemoryKiB);
        BinaryPrimitives.WriteInt32LittleEndian(keyBlock.AsSpan(15), kdf.Passes);
        salt.CopyTo(keyBlock, 19);
        // A fresh nonce every time the block is built, so re-wrapping with the same password key
        // never reuses a nonce.
        RandomNumberGenerator.Fill(keyBlock.AsSpan(KeyBlockOffset, NonceSize));

        using var wrappingKey = Key.Import(Aead, passwordKey, KeyBlobFormat.RawSymmetricKey);
        // The associated data is bytes 0 to 58: magic, version, KDF byte, costs, salt and the wrap
        // nonce. Changing the cost factors, salt or slot flags therefore makes unwrapping fail
        // rather than silently derive a different key.
        Aead.Encrypt(wrappingKey, keyBlock.AsSpan(KeyBlockOffset, NonceSize), keyBlock.AsSpan(0, WrappedKeyOffset), dataKey)
            .CopyTo(keyBlock, WrappedKeyOffset);
        return keyBlock;
    }

    /// <summary>Verfahrensrahmen und Salz aus dem Kopf; eine fremde Datei wird hier abgewiesen.</summary>
    internal static (KdfParameters Kdf, byte[] Salt) ReadKdf(ReadOnlySpan<byte> file)
    {
        // Anything shorter than the header plus one tag cannot hold even an empty ciphertext.
        if (file.Length < HeaderSize + TagSize || !file[..Magic.Length].SequenceEqual(Magic))
            throw new VaultFormatException(Texts.T("Das ist keine CodeSafe-Tresordatei."));
        var version = BinaryPrimitives.ReadUInt16LittleEndian(file[Magic.Length..]);
        if (version != FormatVersion)
            throw new VaultFormatException(Texts.F("Die Tresordatei hat Format-Version {0}. Diese CodeSafe-Version kennt nur Version {1}.", version, FormatVersion));
        // The low six bits name the KDF and the top two mark the hardware slot. A byte with both
        // slot bits set (0xC0) is rejected, because a block records at most one slot.
        if ((file[10] & KdfIdMask) != KdfArgon2id || (file[10] & 0xC0) == 0xC0)
            throw new VaultFormatException(Texts.T("Unbekanntes Verfahren für die Schlüsselableitung."));
        return ParseKdf(file);
    }

    /// <summary>Liest Kostenfaktoren und Salz aus dem Schlüsselblock.</summary>
    internal static (KdfParameters Kdf, byte[] Salt) ParseKdf(ReadOnlySpan<byte> keyBlock)
    {
        var kdf = new KdfParameters(
            BinaryPrimitives.ReadInt32LittleEndian(keyBlock[11..]),
            BinaryPrimitives.ReadInt32LittleEndian(keyBlock[15..]));
        kdf.Validate();
        // Salt occupies bytes 19 to 34, SaltSize bytes.
        return (kdf, keyBlock[19..35].ToArray());
    }

    /// <summary>
    /// Entschlüsselt den Datenschlüssel aus dem geöffneten Schlüsselblock.
    /// Bei falschem Passwort wird eine <see cref="WrongPasswordException"/> geworfen.
    /// </summary>
    internal static byte[] UnwrapDataKey(ReadOnlySpan<byte> file, byte[] passwordKey)
    {
        using var key = Key.Import(Aead, passwordKey, KeyBlobFormat.RawSymmetricKey);
        var dataKey = new byte[KeySize];
        var ok = Aead.Decrypt(key,
            file.Slice(KeyBlockOffset, NonceSize), // Nonce
            file[..WrappedKeyOffset],              // abgesicherter Kopf bis zur Umhüllung
            file.Slice(WrappedKeyOffset, KeySize + TagSize),
            dataKey);
        if (!ok) throw new WrongPasswordException();
        return dataKey;
    }

    /// <summary>Verschlüsselt den Tresor mit dem Datenschlüssel und setzt Kopf und Datentext zur fertigen Datei zusammen.</summary>
    internal static byte[] EncryptPayload(byte[] keyBlock, byte[] dataKey, Vault vault)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(vault, Json);
        // Room for the 4-byte length prefix plus the JSON, rounded up to whole 4096-byte blocks.
        // For example, 100 bytes of JSON gives 4096, 4092 bytes gives 4096, and 4093 bytes gives
        // 8192.
        var plaintext = new byte[(4 + json.Length + PaddingBlock - 1) / PaddingBlock * PaddingBlock];
        try
        {
            BinaryPrimitives.WriteInt32LittleEndian(plaintext, json.Length);
            json.CopyTo(plaintext, 4);
            var header = new byte[HeaderSize];
            keyBlock.CopyTo(header, 0);
            // A new payload nonce on each save, because the data key stays the same across saves.
            RandomNumberGenerator.Fill(header.AsSpan(PayloadNonceOffset, NonceSize));

            using var key = Key.Import(Aead, dataKey, KeyBlobFormat.RawSymmetricKey);
            // The whole 131-byte header is associated data, including the wrapped data key and the
            // payload nonce. Swapping in a key block from another file breaks the payload tag even
            // when the data key is the same.
            var ciphertext = Aead.Encrypt(key, header.AsSpan(PayloadNonceOffset, NonceSize), header, plaintext);
            var file = new byte[HeaderSize + ciphertext.Length];
            header.CopyTo(file, 0);
            ciphertext.CopyTo(file, HeaderSize);
            return file;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Entschlüsselt den Datentext mit dem geöffneten Datenschlüssel und liest den Tresor daraus; ist er schadhaft, wird abgewiesen.</summary>
    internal static Vault DecryptPayload(ReadOnlySpan<byte> file, byte[] dataKey)
    {
        if (file.Length < HeaderSize + TagSize || !file[..Magic.Length].SequenceEqual(Magic))
            throw new VaultFormatException(Texts.T("Das ist keine CodeSafe-Tresordatei."));

        using var key = Key.Import(Aead, dataKey, KeyBlobFormat.RawSymmetricKey);
        var plaintext = new byte[file.Length - HeaderSize - TagSize];
        var ok = Aead.Decrypt(key,
            file.Slice(PayloadNonceOffset, NonceSize),
            file[..HeaderSize],                 // der gesamte Kopf abgesichert
            file[HeaderSize..],
            plaintext);
        // Reached only after the key block has unwrapped, so a failure here means the payload or
        // header was altered, even though the same exception type as a wrong password is used.
        if (!ok) throw new WrongPasswordException();
        try
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(plaintext);
            // The length comes from the decrypted text, so it must fit inside the buffer after the
            // prefix. The rest of the buffer is padding and is ignored.
            if (length < 0 || length > plaintext.Length - 4) throw new VaultFormatException(Texts.T("Der Inhalt der Tresordatei ist ungültig."));
            var vault = JsonSerializer.Deserialize<Vault>(plaintext.AsSpan(4, length), Json)
                ?? throw new VaultFormatException(Texts.T("Der Inhalt der Tresordatei ist leer."));
            // JSON may omit or null these lists; callers can then iterate them without null
            // checks.
            vault.Groups ??= [];
            vault.Entries ??= [];
            vault.Deleted ??= [];
            return vault;
        }
        catch (JsonException ex)
        {
            throw new VaultFormatException(Texts.T("Der Inhalt der Tresordatei ist ungültig."), ex);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}
