/*
 * Decrypts a KeePass container held in memory and copies its groups, entries, attachments and
 * password history into a Vault. Import runs Decrypt first and Copy second, so the vault is only
 * changed once the whole file has been decrypted and parsed. Decrypt reads the outer header
 * through Reader and derives a key from the password and key file. It then checks and decrypts the
 * payload (hashed blocks for major version 3, HMAC blocks plus an inner header for 4) and parses
 * the XML with DTDs prohibited. UnprotectValues then decrypts the protected values in document
 * order. Copy walks the group tree recursively, builds entries through ToEntry, attaches pooled
 * binaries within size caps, and finally expands {REF:} placeholders across the new entries.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Konscious.Security.Cryptography;

namespace CodeSafe.Core;

/// <summary>
/// Reads a KeePass database (.kdbx) — version 3.1 or 4.x — and copies its entries
/// into the vault, so that an existing password list can be moved to
/// CodeSafe without retyping anything by hand. KeePass 1.x files use another
/// container and are not supported.
///
/// Hardened for use on untrusted files: the KDF parameters are bounded before
/// any memory is allocated, XML external entities are turned off, and every
/// length field is checked against the data that is really there.
/// </summary>
public static class KdbxImport
{
    /// <summary>
    /// LooksLikeKdbx compares these two words with the first and second little-endian uint32 of the
    /// file; both must match.
    /// </summary>
    private const uint Sig1 = 0x9AA2D903;
    private const uint Sig2 = 0xB54BFB67;

    /// <summary>
    /// Decrypt and RunKdf build Guids from header bytes with bigEndian: true, so the bytes in the
    /// file appear in the same order as in these textual forms.
    /// </summary>
    private static readonly Guid CipherAes = new("31c1f2e6-bf71-4350-be58-05216afc5aff");
    private static readonly Guid CipherChaCha = new("d6038a2b-8b6f-4cb5-a524-339a31dbb59a");
    private static readonly Guid CipherTwofish = new("ad68f29f-576f-4bb9-a36a-d47af965346c");
    private static readonly Guid KdfAes3 = new("c9d9f39a-628a-4460-bf74-0d08c18a4fea");
    private static readonly Guid KdfAes4 = new("7c02bb82-79a7-4ac0-927d-114a00648238");
    private static readonly Guid KdfArgon2d = new("ef636ddf-8c29-444b-91f7-a9a403e30a0c");
    private static readonly Guid KdfArgon2id = new("9e298b19-56db-4773-b23d-fc3ec6f0a1e6");

    // Upper bounds for KDF parameters, so that a corrupt or hostile file cannot
    // exhaust memory or time.
    private const ulong MaxArgonMemoryBytes = 2UL << 30;   // 2 GiB
    /// <summary>
    /// This bounds only the Argon2 iteration count; the AES key derivation has its own limit in
    /// MaxAesRounds.
    /// </summary>
    private const ulong MaxIterations = 100_000;
    private const ulong MaxAesRounds = 500_000_000;
    /// <summary>
    /// Decrypt checks this before reading any header byte, so an oversized file is rejected without
    /// being parsed.
    /// </summary>
    private const long MaxFileBytes = 512L << 20;          // 512 MiB

    /// <summary>{REF:T@I:0123456789ABCDEF0123456789ABCDEF} — references are keyed by UUID.</summary>
    private static readonly Regex RefPattern =
        new(@"\{REF:([TUPAN])@I:([0-9A-Fa-f]{32})\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// ToEntry does not turn strings with these names into custom fields. The lookup is ordinal and
    /// therefore case-sensitive, so a string named "title" still becomes a custom field.
    /// </summary>
    private static readonly HashSet<string> StandardKeys = new(StringComparer.Ordinal)
    {
        "Title", "UserName", "Password", "URL", "Notes",
        "otp", "TimeOtp-Secret-Base32", "TimeOtp-Secret", "TimeOtp-Secret-Hex",
        "TimeOtp-Length", "TimeOtp-Period", "TimeOtp-Algorithm",
        "TOTP Seed", "TOTP Settings",
    };

    /// <summary>
    /// Twelve bytes are required although only eight are compared, so the two 16-bit version
    /// numbers that Decrypt reads next are guaranteed to be present.
    /// </summary>
    public static bool LooksLikeKdbx(ReadOnlySpan<byte> file) =>
        file.Length >= 12 && BinaryPrimitives.ReadUInt32LittleEndian(file) == Sig1 &&
        BinaryPrimitives.ReadUInt32LittleEndian(file[4..]) == Sig2;

    /// <summary>
    /// Decrypt does not touch the vault, so any exception it throws (wrong credentials, damaged
    /// file, unsupported format) leaves the vault exactly as it was.
    /// </summary>
    public static KdbxImportResult Import(Vault vault, byte[] file, string password, byte[]? keyFile)
    {
        var doc = Decrypt(file, password, keyFile);
        return Copy(vault, doc);
    }

    /// <summary>
    /// Unwraps the encrypted part of a KeePass file and returns its XML, with
    /// every protected value already decrypted in place. The container version
    /// (3.1 vs 4.x) is detected from the header, not from the file name.
    /// </summary>
    internal static XDocument Decrypt(byte[] file, string password, byte[]? keyFile)
    {
        // The checks run from cheapest to costliest: size, then signature, then credentials, all
        // before any allocation for key derivation.
        if (file.Length > MaxFileBytes)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei ist zu gross."));
        if (!LooksLikeKdbx(file))
            throw new VaultFormatException(Texts.T("Das ist keine KeePass-Datei (.kdbx)."));
        // An empty password counts as absent, matching CompositeKey, which also skips it; at least
        // one of password or key file must remain.
        if (string.IsNullOrEmpty(password) && keyFile is null)
            throw new KdbxCredentialsException();

        // The file starts with the 8-byte signature, then the minor and then the major version,
        // each 16 bits little-endian.
        var r = new Reader(file);
        r.Skip(8);
        var minor = r.U16();
        var major = r.U16();
        // Only the major number decides the format; the minor number is read but not checked.
        if (major is not (3 or 4))
            throw new VaultFormatException(Texts.F("KeePass-Format {0}.{1} wird nicht unterstützt (nur KDBX 3.1 und 4.x).", major, minor));

        var h = new Header();
        // Each header field is an id byte, a length (16 bits in major 3, 32 bits in major 4) and
        // that many data bytes. The end field with id 0 also carries a length and data, which are
        // consumed before the break so that r lands exactly on the payload. Unknown ids are
        // skipped, and a repeated id overwrites the earlier value.
        while (true)
        {
            var id = r.U8();
            var length = major == 3 ? r.U16() : checked((int)r.U32());
            var data = r.Bytes(length);
            if (id == 0) break; // end of header
            switch (id)
            {
                case 2: h.Cipher = new Guid(data, bigEndian: true); break;
                // Compression is switched on only when the stored value is exactly 1.
                case 3: h.Compressed = BinaryPrimitives.ReadUInt32LittleEndian(data) == 1; break;
                case 4: h.MasterSeed = data; break;
                case 5: h.TransformSeed = data; break;
                case 6: h.TransformRounds = BinaryPrimitives.ReadUInt64LittleEndian(data); break;
                case 7: h.Iv = data; break;
                case 8: h.InnerKey = data; break;
                case 9: h.StreamStart = data; break;
                case 10: h.InnerAlgorithm = (int)BinaryPrimitives.ReadUInt32LittleEndian(data); break;
                case 11: h.Kdf = ReadVariantDictionary(data); break;
            }
        }
        // For major 4 this offset is also the length of the header span that the SHA-256 and the
        // HMAC below cover.
        var payloadStart = r.Position;

        // Twofish is singled out to give a specific message. A file without a cipher field leaves
        // Guid.Empty and falls into the generic unknown-cipher error on the next check.
        if (h.Cipher == CipherTwofish)
            throw new VaultFormatException(
                Texts.T("Die KeePass-Datei ist mit Twofish verschlüsselt. Stelle sie in KeePass auf AES-256 oder ChaCha20 um und versuche es erneut."));
        if (h.Cipher != CipherAes && h.Cipher != CipherChaCha)
            throw new VaultFormatException(Texts.T("Unbekannte Verschlüsselung in der KeePass-Datei."));
        // The master seed must be exactly 32 bytes. For the IV only its presence is checked here.
        if (h.MasterSeed is not { Length: 32 } || h.Iv is null)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt (Kopfdaten fehlen)."));

        // The composite key is wiped in the finally block whether the derivation succeeds or
        // throws. Major 3 derives from the TransformSeed and TransformRounds header fields, major
        // 4 from the variant dictionary in field 11.
        var composite = CompositeKey(password, keyFile);
        byte[] transformed;
        try
        {
            transformed = major == 3
                ? AesKdf(composite,
                    h.TransformSeed ?? throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt.")),
                    h.TransformRounds)
                : RunKdf(composite, h.Kdf ?? throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt.")));
        }
        finally { CryptographicOperations.ZeroMemory(composite); }

        // master is MasterSeed followed by the 32-byte derived key, 64 bytes in all. The payload
        // key is its SHA-256. master stays alive until after the major-4 branch because the HMAC
        // keys are derived from it as well.
        var master = Concat(h.MasterSeed, transformed);
        var payloadKey = SHA256.HashData(master);

        var attachments = new List<byte[]>();
        int innerAlgorithm;
        byte[] innerKey;
        byte[] xml;

        if (major == 3)
        {
            // In major 3 everything after the header is ciphertext. With AES-CBC a wrong key
            // usually shows up as a padding error, which is reported as wrong credentials.
            var encrypted = file.AsSpan(payloadStart).ToArray();
            byte[] payload;
            try { payload = DecryptPayload(h.Cipher, payloadKey, h.Iv, encrypted); }
            catch (CryptographicException) { throw new KdbxCredentialsException(); }

            // The first 32 plaintext bytes must equal the StreamStart header field. For ChaCha20,
            // which raises no padding error, this comparison is what turns a wrong key into
            // KdbxCredentialsException instead of a block checksum error later.
            if (h.StreamStart is null || payload.Length < 32 ||
                !CryptographicOperations.FixedTimeEquals(payload.AsSpan(0, 32), h.StreamStart))
                throw new KdbxCredentialsException();

            // The bytes after StreamStart are the hashed block stream. Decompression can only
            // happen after the blocks are joined, because the gzip data spans blocks.
            xml = ReadHashedBlocks(payload.AsSpan(32));
            if (h.Compressed) xml = Gunzip(xml);

            // In major 3 the inner stream key and algorithm come from the outer header. A missing
            // algorithm field leaves 0, which UnprotectValues treats as no protection.
            innerKey = h.InnerKey ?? throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt."));
            innerAlgorithm = h.InnerAlgorithm;
        }
        else
        {
            // Header = signature + version + fields, followed by its SHA-256 and
            // HMAC so that an altered header (cipher, KDF seeds) is caught.
            var header = file.AsSpan(0, payloadStart);
            // r still sits at payloadStart, so these are the 32-byte SHA-256 and the 32-byte HMAC
            // that follow the header.
            var hash = r.Bytes(32);
            var hmac = r.Bytes(32);

            // The plain hash needs no key. A mismatch here therefore means a damaged header
            // (format error), while a mismatch in the HMAC below points to wrong credentials.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(header), hash))
                throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt (Prüfsumme der Kopfdaten stimmt nicht)."));

            // hmacBase is SHA-512 over master plus one 0x01 byte, 64 bytes. The header HMAC uses
            // index ulong.MaxValue, which keeps its key apart from the block keys, whose indices
            // count up from 0.
            var hmacBase = SHA512.HashData(Concat(master, [0x01]));
            using (var check = new HMACSHA256(BlockKey(ulong.MaxValue, hmacBase)))
                if (!CryptographicOperations.FixedTimeEquals(check.ComputeHash(file, 0, payloadStart), hmac))
                    throw new KdbxCredentialsException();

            // Every block is authenticated before anything is decrypted. A decryption failure
            // after that is reported as damage, because the header HMAC has already confirmed the
            // key.
            var encrypted = ReadHmacBlocks(r, hmacBase);
            byte[] payload;
            try { payload = DecryptPayload(h.Cipher, payloadKey, h.Iv, encrypted); }
            catch (CryptographicException) { throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt.")); }
            // In major 4 the inner header is compressed together with the XML, so gunzip has to
            // come before reading it.
            if (h.Compressed) payload = Gunzip(payload);

            var pr = new Reader(payload);
            innerKey = [];
            innerAlgorithm = 0;
            // Inner header fields are a type byte, a 32-bit length and data; type 0 ends the list.
            // For attachment fields (type 3) the first byte is dropped and the rest is kept, and
            // their order of appearance becomes the pool ID assigned further down. Unknown types
            // are skipped.
            while (true)
            {
                var type = pr.U8();
                var length = checked((int)pr.U32());
                var data = pr.Bytes(length);
                if (type == 0) break;
                if (type == 1) innerAlgorithm = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
                else if (type == 2) innerKey = data;
                else if (type == 3 && data.Length >= 1) attachments.Add(data[1..]);
            }
            // Whatever follows the inner header is the XML document.
            xml = payload.AsSpan(pr.Position).ToArray();
        }

        // The keys are wiped here, once both branches are done with master and the payload key.
        CryptographicOperations.ZeroMemory(master);
        CryptographicOperations.ZeroMemory(transformed);
        CryptographicOperations.ZeroMemory(payloadKey);

        XDocument doc;
        try
        {
            // With DTD processing prohibited, a document that contains a DOCTYPE throws
            // XmlException, which ends up as the format error below.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, // no XXE, ever
                XmlResolver = null,
                MaxCharactersFromEntities = 0,
            };
            using var reader = XmlReader.Create(new MemoryStream(xml), settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            throw new VaultFormatException(Texts.T("Der Inhalt der KeePass-Datei ist beschädigt."));
        }
        finally
        {
            // The plaintext XML buffer is wiped even when parsing fails. The parsed document still
            // holds the decrypted values.
            CryptographicOperations.ZeroMemory(xml);
        }

        // This has to run on the XML as it was stored. The stream cipher advances through the
        // protected elements in document order, so the inner-header attachments must only be added
        // afterwards.
        UnprotectValues(doc, innerAlgorithm, innerKey);

        // KDBX 4 keeps attachments in the inner header; put them where KDBX 3
        // has them, so that the copy reads both versions the same way.
        if (attachments.Count > 0 && doc.Root is { } root)
        {
            // If Meta is missing it is created and put first under the root. Any existing Binaries
            // list is replaced by the inner-header attachments, given IDs 0, 1, 2 and so on, so
            // that BinaryPool can find them by the entries' Ref attribute.
            var meta = root.Element("Meta") ?? new XElement("Meta");
            if (meta.Parent is null) root.AddFirst(meta);
            meta.Element("Binaries")?.Remove();
            meta.Add(new XElement("Binaries",
                attachments.Select((b, i) => new XElement("Binary", new XAttribute("ID", i), Convert.ToBase64String(b)))));
        }
        return doc;
    }

    /// <summary>
    /// Fields that are absent from the header keep their defaults: null arrays, 0, false, and
    /// Guid.Empty for Cipher.
    /// </summary>
    private sealed class Header
    {
        public Guid Cipher;
        public bool Compressed;
        public byte[]? MasterSeed, TransformSeed, Iv, InnerKey, StreamStart;
        public ulong TransformRounds;
        public int InnerAlgorithm;
        public Dictionary<string, object?>? Kdf;
    }

    // ------------------------------------------------------------ credentials

    /// <summary>SHA-256 over the password and/or key file, which is what KeePass calls the composite key.</summary>
    private static byte[] CompositeKey(string password, byte[]? keyFile)
    {
        // The password contributes SHA-256 of its UTF-8 bytes and the key file contributes
        // KeyFileHash, in that order, and the concatenation is hashed once more. With a password
        // only, the result is SHA-256(SHA-256(password)).
        using var ms = new MemoryStream();
        if (!string.IsNullOrEmpty(password))
        {
            var pw = Encoding.UTF8.GetBytes(password);
            ms.Write(SHA256.HashData(pw));
            CryptographicOperations.ZeroMemory(pw);
        }
        if (keyFile is not null) ms.Write(KeyFileHash(keyFile));
        return SHA256.HashData(ms.ToArray());
    }

    /// <summary>
    /// A key file is normally exactly 32 bytes, but KeePass also accepts 64 hex
    /// characters (usable as a key directly) and an XML file containing a
    /// Base64 or hex value. Anything else is hashed.
    /// </summary>
    internal static byte[] KeyFileHash(byte[] keyFile)
    {
        // The bytes are decoded as UTF-8 only to detect XML. Surrounding whitespace is trimmed
        // first, then a leading byte order mark.
        var text = Encoding.UTF8.GetString(keyFile).Trim().TrimStart('\uFEFF');
        // If the XML path finds no Key/Data element, or parsing or decoding fails, execution falls
        // through to the raw-byte rules below. A missing Version counts as 1.0.
        if (text.StartsWith('<'))
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var reader = XmlReader.Create(new StringReader(text), settings);
                var doc = XDocument.Load(reader);
                var data = doc.Root?.Element("Key")?.Element("Data");
                var version = doc.Root?.Element("Meta")?.Element("Version")?.Value ?? "1.0";
                if (data is not null)
                {
                    // Version 2.0 stores hex, 1.0 stores Base64 — read it as such
                    // rather than trying both and possibly getting the wrong key.
                    return version.StartsWith('2')
                        ? Convert.FromHexString(new string(data.Value.Where(Uri.IsHexDigit).ToArray()))
                        : Convert.FromBase64String(data.Value.Trim());
                }
            }
            catch (Exception ex) when (ex is XmlException or FormatException) { /* fall through */ }
        }
        // The raw-byte rules look at the original bytes, not the trimmed text. Exactly 32 bytes
        // are used as they are, copied so that the caller's array is not handed out.
        if (keyFile.Length == 32) return keyFile.ToArray();
        // A 64-byte file "00ff..." made only of hex characters decodes to 32 key bytes. The same
        // file with a trailing newline is 65 bytes long and gets hashed instead.
        if (keyFile.Length == 64 && keyFile.All(b => Uri.IsHexDigit((char)b)))
            return Convert.FromHexString(Encoding.ASCII.GetString(keyFile));
        return SHA256.HashData(keyFile);
    }

    // ------------------------------------------------------------ key derivation (KDBX 4)

    private static byte[] RunKdf(byte[] composite, Dictionary<string, object?> p)
    {
        // $UUID must be a raw 16-byte value. ReadVariantDictionary keeps unknown value types as
        // byte[], which is what lets this pattern match.
        if (!p.TryGetValue("$UUID", out var uuid) || uuid is not byte[] { Length: 16 } u)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt (Schlüsselableitung fehlt)."));
        var id = new Guid(u, bigEndian: true);

        // The AES variants read the seed from S and the round count from R; the size limits are
        // applied inside AesKdf.
        if (id == KdfAes3 || id == KdfAes4)
            return AesKdf(composite, (byte[])p["S"]!, Convert.ToUInt64(p["R"]));

        if (id == KdfArgon2d || id == KdfArgon2id)
        {
            var salt = (byte[])p["S"]!;
            var memory = Convert.ToUInt64(p["M"]);
            var iterations = Convert.ToUInt64(p["I"]);
            var parallelism = Convert.ToUInt32(p["P"]);
            // When V is absent the version counts as 0x13, so only an explicitly different version
            // is rejected.
            var version = p.TryGetValue("V", out var v) ? Convert.ToUInt32(v) : 0x13u;

            // Accepted ranges are 8192 bytes to 2 GiB of memory, 1 to 100000 iterations, and 1 to
            // 64 lanes. All of them are checked before the Argon2 object allocates anything.
            if (memory is > MaxArgonMemoryBytes or < 8192 ||
                iterations is > MaxIterations or 0 ||
                parallelism is > 64 or 0)
                throw new VaultFormatException(Texts.T("Die KeePass-Datei verlangt ungültige oder zu hohe Argon2-Werte."));
            if (version != 0x13) // only Argon2 1.3 is accepted
                throw new VaultFormatException(Texts.T("Diese Argon2-Version (vor 1.3) wird nicht unterstützt."));

            Argon2 argon2 = id == KdfArgon2d
                ? new Argon2d(composite)
                : new Argon2id(composite);
            using (argon2)
            {
                argon2.Salt = salt;
                // M is in bytes while MemorySize takes KiB. For example, 67108864 bytes (64 MiB)
                // becomes 65536. Within the bounds above the checked casts cannot overflow,
                // because 2 GiB / 1024 is 2097152.
                argon2.MemorySize = checked((int)(memory / 1024));
                argon2.Iterations = checked((int)iterations);
                argon2.DegreeOfParallelism = checked((int)parallelism);
                // The optional secret K and associated data A are only set when present and
                // non-empty.
                if (p.TryGetValue("K", out var k) && k is byte[] kk && kk.Length > 0) argon2.KnownSecret = kk;
                if (p.TryGetValue("A", out var a) && a is byte[] aa && aa.Length > 0) argon2.AssociatedData = aa;
                return argon2.GetBytes(32);
            }
        }

        throw new VaultFormatException(Texts.T("Unbekannte Schlüsselableitung in der KeePass-Datei."));
    }

    /// <summary>The KDBX 3.1 key derivation: AES-256 encrypting the composite key rounds times, then SHA-256.</summary>
    internal static byte[] AesKdf(byte[] composite, byte[] seed, ulong rounds)
    {
        // The seed serves as an AES-256 key, so it must be exactly 32 bytes.
        if (seed.Length != 32)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt."));
        if (rounds > MaxAesRounds)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei verlangt zu viele AES-Runden."));

        // The 32-byte composite is two AES blocks. ECB with no padding encrypts both in place,
        // independently, once per round. With 0 rounds the result is simply SHA-256 of the
        // composite.
        using var aes = Aes.Create();
        aes.Key = seed;
        // This works on a copy, so the caller's composite stays unchanged for its own ZeroMemory
        // in the finally block.
        var buffer = composite.ToArray();
        for (ulong i = 0; i < rounds; i++)
            aes.EncryptEcb(buffer, buffer, PaddingMode.None);
        var key = SHA256.HashData(buffer);
        CryptographicOperations.ZeroMemory(buffer);
        return key;
    }

    private static byte[] DecryptPayload(Guid cipher, byte[] key, byte[] iv, byte[] data)
    {
        // AES-CBC with PKCS7 raises CryptographicException on invalid padding, which both callers
        // translate into their own errors.
        if (cipher == CipherAes)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
        }
        // Every cipher other than AES is run as ChaCha20 here; Decrypt has already rejected
        // anything except AES and ChaCha20. The XOR is done on a copy with counter 0 and carries
        // no integrity check of its own.
        var buffer = data.ToArray();
        new ChaCha20Stream(key, iv, 0).Xor(buffer);
        return buffer;
    }

    // ------------------------------------------------------------ block containers

    /// <summary>KDBX 3: [uint32 index][32-byte SHA-256][int32 length][data], terminated by an empty block.</summary>
    private static byte[] ReadHashedBlocks(ReadOnlySpan<byte> data)
    {
        // The data is copied into a Reader, so a block that claims more bytes than remain throws
        // the Reader's truncation error.
        using var output = new MemoryStream();
        var r = new Reader(data.ToArray());
        while (true)
        {
            // The block index is read only to move past it; it takes no part in the check.
            r.U32();
            var hash = r.Bytes(32);
            var length = checked((int)r.U32());
            // A zero-length block ends the stream and its hash is not compared. Without such a
            // block the Reader runs out of data and throws.
            if (length == 0) break;
            var block = r.Bytes(length);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(block), hash))
                throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt (Blockprüfsumme)."));
            output.Write(block);
        }
        return output.ToArray();
    }

    /// <summary>
    /// KDBX 4: [32-byte HMAC][int32 length][data]. The HMAC covers the block
    /// index and length as well as the data, so blocks cannot be reordered,
    /// cut off or extended without the master key.
    /// </summary>
    private static byte[] ReadHmacBlocks(Reader r, byte[] hmacBase)
    {
        // Each block's HMAC covers the 8-byte little-endian index, the 4 raw length bytes and the
        // data, all under a key derived from that same index.
        using var output = new MemoryStream();
        ulong index = 0;
        while (true)
        {
            var hmac = r.Bytes(32);
            var lengthBytes = r.Bytes(4);
            var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
            if (length < 0)
                throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt."));
            var data = r.Bytes(length);

            using var h = new HMACSHA256(BlockKey(index, hmacBase));
            var idx = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(idx, index);
            h.TransformBlock(idx, 0, 8, null, 0);
            h.TransformBlock(lengthBytes, 0, 4, null, 0);
            h.TransformFinalBlock(data, 0, data.Length);

            if (!CryptographicOperations.FixedTimeEquals(h.Hash, hmac))
                throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt oder wurde verändert."));
            if (length == 0) break; // end block is authenticated but not stored in the output
            output.Write(data);
            // Only data blocks advance the index, so the end block is checked under the next
            // number. Two data blocks are checked under indices 0 and 1, and the end block under
            // index 2.
            index++;
        }
        return output.ToArray();
    }

    /// <summary>
    /// The key is SHA-512 over the little-endian index followed by the 64-byte hmacBase, giving a
    /// 64-byte HMAC-SHA256 key. The buffer size assumes hmacBase is exactly 64 bytes, which SHA-512
    /// always produces.
    /// </summary>
    private static byte[] BlockKey(ulong index, byte[] hmacBase)
    {
        var buf = new byte[8 + 64];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, index);
        hmacBase.CopyTo(buf, 8);
        return SHA512.HashData(buf);
    }

    private static byte[] Gunzip(byte[] data)
    {
        // Invalid gzip data throws InvalidDataException. BinaryPool catches it, while in Decrypt
        // it propagates.
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // The size is checked after each chunk is written, so the output may pass the limit by at
        // most one 81920-byte buffer before the exception is thrown.
        while ((read = gz.Read(buffer)) > 0)
        {
            output.Write(buffer, 0, read);
            // Guard against a decompression bomb producing unreasonable output.
            if (output.Length > 2L << 30) throw new VaultFormatException(Texts.T("Die KeePass-Datei ist zu gross."));
        }
        return output.ToArray();
    }

    // ------------------------------------------------------------ protected values

    /// <summary>
    /// KeePass encrypts individual values (passwords, TOTP secrets) inside the
    /// payload with one running stream cipher, in document order. The keys live
    /// in the inner header of KDBX 4; KDBX 3.1 uses an Salsa20 stream with a fixed IV.
    /// </summary>
    private static void UnprotectValues(XDocument doc, int algorithm, byte[] key)
    {
        // Salsa20 with the key SHA-256-hashed first (the KDBX 3.1 behaviour).
        Action<byte[]> salsa(byte[] k)
        {
            // The key is hashed with SHA-256 and paired with a fixed 8-byte nonce. Each closure
            // captures a single stream object, so successive calls continue the keystream where
            // the previous one stopped.
            var stream = new Salsa20Stream(
                SHA256.HashData(k),
                [0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A]);
            return b => stream.Xor(b);
        }
        Action<byte[]> chacha(byte[] k)
        {
            // SHA-512 of the key provides both parts: bytes 0 to 31 become the ChaCha20 key and
            // bytes 32 to 43 the 12-byte nonce, starting at counter 0.
            var hash = SHA512.HashData(k);
            var stream = new ChaCha20Stream(hash.AsSpan(0, 32), hash.AsSpan(32, 12), 0);
            return b => stream.Xor(b);
        }
        // Algorithm 0 leaves values untouched. Any value other than 0, 2 or 3 is rejected, 1
        // included.
        var transform = algorithm switch
        {
            2 => salsa(key),
            3 => chacha(key),
            0 => (Action<byte[]>)(_ => { }),
            _ => throw new VaultFormatException(Texts.T("Unbekannter Schutz für einzelne Werte in der KeePass-Datei.")),
        };

        // The candidates are every Value element and each Binary directly under Binaries, taken in
        // document order, which is the order the keystream expects. ToList snapshots the sequence
        // because setting element.Value replaces child nodes during the loop.
        foreach (var element in doc.Descendants()
                     .Where(x => x.Name == "Value" || x.Name == "Binary" && x.Parent?.Name == "Binaries")
                     .ToList())
        {
            // Unprotected elements are skipped without consuming keystream, so only protected
            // values advance the cipher.
            if (!string.Equals((string?)element.Attribute("Protected"), "True", StringComparison.OrdinalIgnoreCase))
                continue;
            byte[] cipher;
            try { cipher = Convert.FromBase64String(element.Value); }
            catch (FormatException) { throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt.")); }
            // Decrypted binaries are stored back as Base64 of the plain bytes, and text values as
            // UTF-8 strings.
            transform(cipher);
            // WasProtected tells the copy which custom fields were secret.
            element.Value = element.Name == "Binary"
                ? Convert.ToBase64String(cipher)
                : Encoding.UTF8.GetString(cipher);
            // Removing Protected means a second pass over the same document would not try to
            // decrypt the values again.
            element.SetAttributeValue("Protected", null);
            element.SetAttributeValue("WasProtected", "True");
            CryptographicOperations.ZeroMemory(cipher);
        }
    }

    // ------------------------------------------------------------ variant dictionary (KDBX 4 KDF parameters)

    private static Dictionary<string, object?> ReadVariantDictionary(byte[] data)
    {
        // The variant dictionary starts with a 16-bit version. Only its high byte has to be 0x01;
        // the low byte is ignored.
        var r = new Reader(data);
        var version = r.U16();
        if ((version & 0xFF00) != 0x0100)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei ist beschädigt (KDF-Parameter)."));
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Each item is a type byte, a 32-bit key length, the UTF-8 key, a 32-bit value length and
        // the value; type 0 ends the list. A repeated key overwrites the earlier one.
        while (true)
        {
            var type = r.U8();
            if (type == 0) break;
            var keyLen = checked((int)r.U32());
            var key = Encoding.UTF8.GetString(r.Bytes(keyLen));
            var valueLen = checked((int)r.U32());
            var value = r.Bytes(valueLen);
            // Known type codes become boxed numbers, bools or strings. Anything else, including
            // the byte-array entries such as $UUID and S, is kept as raw bytes.
            dict[key] = type switch
            {
                0x04 => BinaryPrimitives.ReadUInt32LittleEndian(value),
                0x05 => BinaryPrimitives.ReadUInt64LittleEndian(value),
                0x08 => value[0] != 0,
                0x0C => BinaryPrimitives.ReadInt32LittleEndian(value),
                0x0D => BinaryPrimitives.ReadInt64LittleEndian(value),
                0x18 => Encoding.UTF8.GetString(value),
                _ => value,
            };
        }
        return dict;
    }

    // ------------------------------------------------------------ XML → vault

    private static KdbxImportResult Copy(Vault vault, XDocument doc)
    {
        // Entries are taken only from the first Group under Root. Without one the import stops
        // before anything is added.
        var root = doc.Root?.Element("Root")?.Element("Group");
        if (root is null)
            throw new VaultFormatException(Texts.T("Die KeePass-Datei enthält keine Einträge."));

        // The recycle bin is matched by comparing the raw Base64 text of its UUID with each
        // group's UUID text.
        var recycleBin = doc.Root?.Element("Meta")?.Element("RecycleBinUUID")?.Value;
        var created = new List<string>();
        int imported = 0, skippedBin = 0, skippedAttachments = 0, attachmentsImported = 0;
        // The pool is built from Meta/Binaries, which for major 4 Decrypt has already filled from
        // the inner header.
        var pool = BinaryPool(doc);

        // Each attachment is capped at 20 MiB, and the whole copy may not push
        // the vault past 200 MiB of attachments.
        const int MaxAttachment = 20 << 20, MaxVaultAttachments = 200 << 20;
        // The budget starts from the attachment bytes the vault already holds, so the 200 MiB cap
        // applies to the vault as a whole.
        var attachmentBudget = vault.AttachmentBytes();

        // Maps the upper-case hex UUID of each imported entry to its new Entry. It is
        // case-insensitive so that references written with lower-case hex also resolve.
        var byKeePassId = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        // The top group is walked with an empty path, so its direct entries get no group. Nested
        // groups become flattened paths such as "Mail/Work".
        void Walk(XElement group, string path)
        {
            var uuid = group.Element("UUID")?.Value;
            if (!string.IsNullOrEmpty(recycleBin) && uuid == recycleBin &&
                recycleBin != "AAAAAAAAAAAAAAAAAAAAAA==") // the all-zero UUID means no bin is set
            {
                // Every entry inside the bin, however deep, is counted as skipped; copies held
                // under History are left out of the count.
                skippedBin += group.Descendants("Entry").Count(e => e.Parent?.Name != "History");
                return;
            }

            Guid? groupId = null;
            if (path.Length > 0)
            {
                // An existing group is reused when its name matches case-insensitively under the
                // current culture. Only newly created paths are reported back in created.
                var existing = vault.Groups.FirstOrDefault(g => string.Equals(g.Name, path, StringComparison.CurrentCultureIgnoreCase));
                if (existing is null)
                {
                    existing = new Group { Name = path };
                    vault.Groups.Add(existing);
                    created.Add(path);
                }
                groupId = existing.Id;
            }

            // Only direct child entries are taken here. History entries sit under a History
            // element, so they never show up as entries of their own.
            foreach (var e in group.Elements("Entry"))
            {
                var entry = ToEntry(e, groupId);
                vault.Entries.Add(entry);

                // An entry whose UUID is missing or not valid Base64 is imported but cannot be the
                // target of a reference. With duplicate UUIDs the last one wins.
                var id = KeePassId(e.Element("UUID")?.Value);
                if (id is not null) byKeePassId[id] = entry;

                // An attachment is skipped if it has no Ref, its Ref is not in the pool, it is
                // over 20 MiB, or it would push the total past 200 MiB. With 190 MiB used, a 15
                // MiB file is skipped while a later 5 MiB one still fits.
                foreach (var bin in e.Elements("Binary"))
                {
                    var name = bin.Element("Key")?.Value;
                    var hash = (string?)bin.Element("Value")?.Attribute("Ref");
                    if (hash is null || !pool.TryGetValue(hash, out var data) ||
                        data.Length > MaxAttachment || attachmentBudget + data.Length > MaxVaultAttachments)
                    { skippedAttachments++; continue; }
                    entry.Attachments.Add(new Attachment
                    {
                        Name = Attachment.CleanName(name), Data = data.ToArray(), Added = entry.Modified,
                    });
                    // The budget only grows for attachments actually added, so skipped ones leave
                    // room for later files.
                    attachmentBudget += data.Length;
                    attachmentsImported++;
                }

                imported++;
            }

            // Subgroups are visited after the group's own entries, depth first.
            foreach (var g in group.Elements("Group"))
            {
                // Replacing '/' keeps a name from adding path levels. A group named "Work/Old"
                // under "Mail" becomes "Mail/Work-Old", and a group without a Name gets the
                // default label.
                var name = (g.Element("Name")?.Value ?? Texts.T("Ordner")).Trim().Replace('/', '-');
                Walk(g, path.Length == 0 ? name : path + "/" + name);
            }
        }
        Walk(root, string.Empty);

        // References are resolved only after the whole tree has been walked, so an entry can refer
        // to one that was imported after it.
        ResolveReferences(byKeePassId.Values, byKeePassId);

        // The vault is touched only when at least one entry was imported, even if empty groups
        // were created.
        if (imported > 0) vault.Touch();
        return new KdbxImportResult(imported, skippedBin, skippedAttachments, created, attachmentsImported);
    }

    /// <summary>
    /// The Binaries pool as raw bytes, keyed by the same ID string the entries
    /// use. KeePass drops pool entries nobody references any more, which is why
    /// an unknown ID is tolerated rather than being an error.
    /// </summary>
    private static Dictionary<string, byte[]> BinaryPool(XDocument doc)
    {
        // Keys are the ID attribute strings exactly as written. An item with bad Base64 or bad
        // gzip is dropped, and entries pointing to it count as skipped attachments in Copy.
        var pool = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var b in doc.Root?.Element("Meta")?.Element("Binaries")?.Elements("Binary")
                     ?? Enumerable.Empty<XElement>())
        {
            var id = (string?)b.Attribute("ID");
            if (id is null) continue;
            try
            {
                var data = Convert.FromBase64String(b.Value);
                // Pool items marked Compressed (compared case-insensitively) are gunzipped, under
                // the same size limit as the payload.
                if (string.Equals((string?)b.Attribute("Compressed"), "True", StringComparison.OrdinalIgnoreCase))
                    data = Gunzip(data);
                pool[id] = data;
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException) { }
        }
        return pool;
    }

    /// <summary>
    /// Entry UUIDs are kept as the hex KeePass writes them, so two files naming
    /// the same record differently would not resolve — acceptable for a
    /// one-shot import.
    /// </summary>
    private static string? KeePassId(string? base64)
    {
        // A 16-byte UUID in Base64 becomes 32 upper-case hex characters, the same form RefPattern
        // captures. Invalid Base64 yields null.
        try { return base64 is null ? null : Convert.ToHexString(Convert.FromBase64String(base64)); }
        catch (FormatException) { return null; }
    }

    private static void ResolveReferences(IEnumerable<Entry> entries, Dictionary<string, Entry> byId)
    {
        // The list is a snapshot. A target processed earlier in the loop is read with its
        // references already expanded.
        foreach (var entry in entries.ToList())
        {
            string Resolve(string text, int depth)
            {
                // The depth limit ends reference cycles. If A's password is {REF:P@I:<A's id>},
                // expansion goes six levels deep, and at depth 6 the text comes back unchanged, so
                // the placeholder stays literal.
                if (depth > 5 || !text.Contains("{REF:", StringComparison.OrdinalIgnoreCase)) return text;
                return RefPattern.Replace(text, m =>
                {
                    // A reference to an ID that is not among the imported entries is left as it
                    // is. Field letters T, U, P and A map to title, user name, password and URL;
                    // N, the remaining letter the pattern allows, maps to notes.
                    if (!byId.TryGetValue(m.Groups[2].Value, out var target)) return m.Value;
                    var value = m.Groups[1].Value switch
                    {
                        "T" => target.Title,
                        "U" => target.Username,
                        "P" => target.Password.Reveal(),
                        "A" => target.Url,
                        _ => target.Notes,
                    };
                    // Each substituted value is itself expanded one level deeper.
                    return Resolve(value, depth + 1); // referenced entries may themselves use placeholders
                });
            }

            var password = entry.Password.Reveal();
            var resolved = Resolve(password, 0);
            // A new ProtectedValue is created only when the password actually changed. Titles are
            // never expanded.
            if (resolved != password) entry.Password = new ProtectedValue(resolved);
            entry.Username = Resolve(entry.Username, 0);
            entry.Url = Resolve(entry.Url, 0);
            entry.Notes = Resolve(entry.Notes, 0);
        }
    }

    private static Entry ToEntry(XElement e, Guid? groupId)
    {
        // Strings with an empty key are dropped, and when a key repeats only its first occurrence
        // is kept. The secret flag comes from the WasProtected marker that UnprotectValues left
        // behind.
        var strings = e.Elements("String")
            .Select(s => (Key: s.Element("Key")?.Value ?? "", Value: s.Element("Value")?.Value ?? "",
                          Protected: (string?)s.Element("Value")?.Attribute("WasProtected") == "True"))
            .Where(s => s.Key.Length > 0)
            .GroupBy(s => s.Key)
            .Select(g => g.First())
            .ToDictionary(s => s.Key, s => s);

        (string Value, bool Protected) S(string key) =>
            strings.TryGetValue(key, out var v) ? (v.Value, v.Protected) : (string.Empty, false);

        // Timestamps that are missing or cannot be parsed fall back to the current UTC time.
        var times = e.Element("Times");
        var now = DateTimeOffset.UtcNow;
        var entry = new Entry
        {
            GroupId = groupId,
            Title = S("Title").Value,
            Username = S("UserName").Value,
            Password = new ProtectedValue(S("Password").Value),
            Url = S("URL").Value,
            Notes = S("Notes").Value,
            Created = ParseTime(times?.Element("CreationTime")?.Value) ?? now,
            Modified = ParseTime(times?.Element("LastModificationTime")?.Value) ?? now,
        };
        // An empty title takes the URL; if that is empty too, a placeholder text is used.
        if (string.IsNullOrWhiteSpace(entry.Title))
            entry.Title = string.IsNullOrWhiteSpace(entry.Url) ? Texts.T("(ohne Titel)") : entry.Url;

        // Totp.FromKeePass receives every string of the entry, not only the standard TOTP keys.
        var totp = Totp.FromKeePass(strings.ToDictionary(kv => kv.Key, kv => kv.Value.Value));
        if (totp is not null) entry.Totp = new ProtectedValue(totp);

        // Tags are split on ';' and ',' and normalized together with the tags the new entry
        // already has.
        var tags = e.Element("Tags")?.Value;
        if (!string.IsNullOrWhiteSpace(tags))
            entry.Tags = Entry.NormalizeTags(entry.Tags.Concat(tags.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)));

        // Custom fields are all non-standard strings except those whose keys start with KPEX_ or
        // KP2A_. Each keeps its original protected flag as IsSecret.
        foreach (var kv in strings.Values.Where(s => !StandardKeys.Contains(s.Key) &&
                                                     !s.Key.StartsWith("KPEX_", StringComparison.Ordinal) &&
                                                     !s.Key.StartsWith("KP2A_", StringComparison.Ordinal)))
            entry.Fields.Add(new CustomField { Name = kv.Key, Value = new ProtectedValue(kv.Value), IsSecret = kv.Protected });

        // KeePass keeps the previous versions inside the entry itself
        var history = e.Element("History")?.Elements("Entry")
            .Select(h => (Password: h.Elements("String")
                              .FirstOrDefault(s => s.Element("Key")?.Value == "Password")?.Element("Value")?.Value ?? "",
                          Changed: ParseTime(h.Element("Times")?.Element("LastModificationTime")?.Value) ?? entry.Created))
            .Where(h => h.Password.Length > 0)
            .Reverse() // KeePass lists them oldest first
            .ToList() ?? [];
        // remember the passwords, not the whole previous entry
        var last = entry.Password.Reveal();
        // Only password changes are recorded, and only up to 10 of them. With current "c" and
        // history passwords a, b, b, c listed oldest first, the reversed list c, b, b, a adds b
        // and a: c matches the current password and the second b repeats the first. A history
        // entry's time falls back to the entry's creation time.
        foreach (var h in history)
        {
            if (h.Password == last) continue;
            entry.PasswordHistory.Add(new HistoryItem { Password = new ProtectedValue(h.Password), ChangedAt = h.Changed });
            last = h.Password;
            if (entry.PasswordHistory.Count >= 10) break;
        }
        return entry;
    }

    /// <summary>
    /// KDBX 3 stores plain ISO dates; KDBX 4 writes them as Base64 of the
    /// seconds since 0001-01-01. Different writers do it differently, so both
    /// are tolerated.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value)
    {
        // Blank values return null, so the caller falls back to the current time.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Text dates are tried first and read as UTC when they carry no offset.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)) return date;
        try
        {
            // Otherwise the value must decode to exactly 8 bytes: a little-endian count of seconds
            // counted from DateTime.MinValue.
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length != 8) return null;
            var seconds = BinaryPrimitives.ReadInt64LittleEndian(bytes);
            // Negative or too large counts give null instead of an exception from AddSeconds.
            if (seconds < 0 || seconds > 315537897599L) return null;
            return new DateTimeOffset(DateTime.MinValue.AddSeconds(seconds), TimeSpan.Zero);
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Returns a new array holding a followed by b; neither input is changed.
    /// </summary>
    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    /// <summary>
    /// A forward-only cursor over a byte array. Bytes returns copies, while Take hands out spans
    /// into the original array.
    /// </summary>
    private sealed class Reader(byte[] d)
    {
        public int Position { get; private set; }
        private ReadOnlySpan<byte> Take(int n)
        {
            // The bounds test compares against the remaining length instead of adding Position and
            // n, so it cannot overflow. A negative or too large n throws the truncation error.
            if (n < 0 || n > d.Length - Position)
                throw new VaultFormatException(Texts.T("Die KeePass-Datei ist unvollständig oder beschädigt."));
            var span = d.AsSpan(Position, n);
            Position += n;
            return span;
        }
        public void Skip(int n) => Take(n);
        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public byte[] Bytes(int n) => Take(n).ToArray();
    }
}
