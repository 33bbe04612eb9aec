/*
 * Drives VaultSession end to end against real files. Create writes a new vault, and Open reads it
 * back with a password, an optional key file and an optional challenge-response key. Save writes
 * the file and merges changes made by other sessions in the meantime, and ChangeMasterPassword
 * re-keys the file after keeping a backup. Lock files and KeyFile helpers are checked too. Each
 * test instance works in its own temporary folder, which Dispose deletes, so tests never see each
 * other's files.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public sealed class VaultSessionTests : IDisposable
{
    /// <summary>Stands in for a YubiKey slot: HMAC-SHA1 over the challenge, optionally cut to another length.</summary>
    private sealed class HmacKey(int slot, byte[] secret, int answerLength = 20) : IChallengeResponseKey
    {
        /// <summary>
        /// The slot a bound vault records, and the one HardwareKeyRequiredException reports.
        /// </summary>
        public int Slot => slot;
        /// <summary>
        /// The full answer is the 20-byte HMAC-SHA1; a smaller answerLength gives a response of the
        /// wrong size.
        /// </summary>
        public byte[] Respond(byte[] challenge) => HMACSHA1.HashData(secret, challenge)[..answerLength];
    }

    private static readonly KdfParameters Kdf = new(8192, 1);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("codesafe-session-").FullName;
    private string VaultPath => Path.Combine(_dir, "test.csafe");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private VaultSession CreateWith(string title, byte[]? keyFile = null)
    {
        // The last argument becomes Vault.Name, as the open test checks.
        var session = VaultSession.Create(VaultPath, "pw", keyFile, Kdf, "Test");
        session.Vault.Entries.Add(new Entry { Title = title, Password = new ProtectedValue("secret") });
        // Saving without a backup keeps this first write out of the Backup folder, so the later
        // single-backup checks count only their own copy.
        session.Save(false);
        return session;
    }

    private static string[] Titles(VaultSession s) => s.Vault.Entries.Select(e => e.Title).Order().ToArray();

    private string[] TitlesIn(string path, string password, byte[]? keyFile = null, IChallengeResponseKey? key = null)
    {
        // Disposing the session releases its lock file before the test goes on.
        using var s = VaultSession.Open(path, password, keyFile, key);
        return Titles(s);
    }

    /// <summary>
    /// Backups are written to a Backup folder next to the vault.
    /// </summary>
    private string[] Backups() => Directory.GetFiles(Path.Combine(_dir, "Backup"));

    [Fact]
    public void Create_AddAndSave_OpensWithPassword()
    {
        CreateWith("Mail").Dispose();

        using var s = VaultSession.Open(VaultPath, "pw", null);
        Assert.Equal("Test", s.Vault.Name);
        Assert.Equal("secret", Assert.Single(s.Vault.Entries).Password.Reveal());
        Assert.Equal(VaultPath, s.FilePath);
        Assert.False(s.UsesKeyFile);
        // HardwareSlot 0 means no hardware key is bound.
        Assert.Equal(0, s.HardwareSlot);
    }

    [Fact]
    public void KeyFile_VaultOpensWithItOnly()
    {
        var keyFile = KeyFile.CreateNew(Path.Combine(_dir, "k.cskey"));
        CreateWith("Mail", keyFile).Dispose();

        using (var s = VaultSession.Open(VaultPath, "pw", keyFile))
        {
            Assert.True(s.UsesKeyFile);
            Assert.Equal(["Mail"], Titles(s));
        }
        // The key file bytes are part of the credentials, so the right password alone gives
        // WrongPasswordException.
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "pw", null));
    }

    [Fact]
    public void HardwareKey_BoundVaultNeedsTheKeyOfItsSlot()
    {
        var key = new HmacKey(2, [1, 2, 3]);
        // Binds the vault to slot 2 while keeping the password pw.
        using (var s = CreateWith("Mail")) s.ChangeMasterPassword("pw", null, null, key);

        // Without a key, Open fails and names the slot whose key it needs.
        var required = Assert.Throws<HardwareKeyRequiredException>(() => VaultSession.Open(VaultPath, "pw", null));
        Assert.Equal(2, required.Slot);
        // A 16-byte answer throws CryptographicException, unlike a full-length answer from the
        // wrong secret, which gives WrongPasswordException.
        Assert.Throws<CryptographicException>(() => VaultSession.Open(VaultPath, "pw", null, new HmacKey(2, [1, 2, 3], 16)));
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "pw", null, new HmacKey(2, [9])));
        using var opened = VaultSession.Open(VaultPath, "pw", null, key);
        Assert.Equal(2, opened.HardwareSlot);
        Assert.False(opened.UsesKeyFile);
        Assert.Equal(["Mail"], Titles(opened));
    }

    [Fact]
    public void Open_RefusesWrongPasswordAlteredFileAndForeignFile()
    {
        CreateWith("Mail").Dispose();
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "other", null));

        var bytes = File.ReadAllBytes(VaultPath);
        // Flipping one bit of the last byte makes the check fail, and this is reported the same
        // way as a wrong password.
        bytes[^1] ^= 1;
        File.WriteAllBytes(VaultPath, bytes);
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "pw", null));

        File.WriteAllText(VaultPath, "no vault, just text");
        // Text that is not a vault at all is told apart as VaultFormatException.
        Assert.Throws<VaultFormatException>(() => VaultSession.Open(VaultPath, "pw", null));
    }

    [Fact]
    public void Save_MergesChangesOfTwoSessionsOnOneFile()
    {
        using var a = CreateWith("One");
        a.Vault.Entries.Add(new Entry { Title = "Two" });
        a.Save(false);
        // b opens after "Two" was saved, so both sessions start from the same content.
        using var b = VaultSession.Open(VaultPath, "pw", null);

        Edit(a, "One", "One by A");
        a.Save(false);
        Edit(b, "Two", "Two by B");
        // b's save finds the file a wrote and merges it, so b ends with both edits in memory and
        // on disk.
        b.Save(false);

        Assert.Equal(["One by A", "Two by B"], Titles(b));
        Assert.Equal(["One by A", "Two by B"], TitlesIn(VaultPath, "pw"));
    }

    private static void Edit(VaultSession s, string title, string newTitle)
    {
        var entry = s.Vault.Entries.Single(e => e.Title == title);
        entry.Title = newTitle;
        // Both the entry's Modified and the vault's Touch change, so the merge sees this side as
        // newer.
        entry.Modified = DateTimeOffset.UtcNow;
        s.Vault.Touch();
    }

    [Fact]
    public void Save_FileReKeyedElsewhere_ConflictAndFileUnchanged()
    {
        using var a = CreateWith("Mail");
        // b re-keys the file with a new password, so a's key no longer fits it.
        using (var b = VaultSession.Open(VaultPath, "pw", null)) b.ChangeMasterPassword("new", null);
        var before = File.ReadAllBytes(VaultPath);

        a.Vault.Entries.Add(new Entry { Title = "Lost" });
        // a can neither read nor merge the re-keyed file, so Save throws and leaves the file byte
        // for byte as b wrote it.
        Assert.Throws<VaultConflictException>(() => a.Save(false));
        Assert.Equal(before, File.ReadAllBytes(VaultPath));
    }

    [Fact]
    public void Save_WithBackup_KeepsThePreviousFileInBackupFolder()
    {
        using var s = CreateWith("Old");
        s.Vault.Entries.Add(new Entry { Title = "New" });
        // Save(true) copies the file as it was before this write.
        s.Save(true);

        Assert.Equal(["Old"], TitlesIn(Assert.Single(Backups()), "pw"));
        Assert.Equal(["New", "Old"], TitlesIn(VaultPath, "pw"));
    }

    [Fact]
    public void VerifyMasterPassword_ChecksAllCredentials()
    {
        var keyFile = RandomNumberGenerator.GetBytes(64);
        using var s = CreateWith("Mail", keyFile);
        // Password and key file must both match; a missing key file or a wrong password gives
        // false.
        Assert.True(s.VerifyMasterPassword("pw", keyFile, null));
        Assert.False(s.VerifyMasterPassword("pw", null, null));
        Assert.False(s.VerifyMasterPassword("other", keyFile, null));
    }

    [Fact]
    public void ChangeMasterPassword_AddAndRemoveKeyFile_BackupOpensTheOldWay()
    {
        var keyFile = RandomNumberGenerator.GetBytes(64);
        using var s = CreateWith("Mail");

        s.ChangeMasterPassword("new", keyFile);
        Assert.True(s.UsesKeyFile);
        Assert.Equal(["Mail"], TitlesIn(VaultPath, "new", keyFile));
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "new", null));
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "pw", null));
        // The password change kept a backup of the old file, which still opens with pw alone.
        Assert.Equal(["Mail"], TitlesIn(Assert.Single(Backups()), "pw"));

        // Passing null removes the key file from the credentials.
        s.ChangeMasterPassword("new", null);
        Assert.False(s.UsesKeyFile);
        Assert.Equal(["Mail"], TitlesIn(VaultPath, "new"));
        Assert.Throws<WrongPasswordException>(() => VaultSession.Open(VaultPath, "new", keyFile));
    }

    [Fact]
    public void ChangeMasterPassword_UnbindHardwareKeyAndNewKdf()
    {
        var key = new HmacKey(1, [4, 5, 6]);
        using var s = CreateWith("Mail");
        s.ChangeMasterPassword("pw", null, null, key);
        Assert.Equal(1, s.HardwareSlot);

        var stronger = new KdfParameters(9216, 2);
        // Passing no challenge-response key unbinds the hardware key, and the new KdfParameters go
        // into the file, where ReadKdf finds them.
        s.ChangeMasterPassword("pw", null, stronger);
        Assert.Equal(0, s.HardwareSlot);
        Assert.Equal(stronger, VaultFormat.ReadKdf(File.ReadAllBytes(VaultPath)).Kdf);
        Assert.Equal(["Mail"], TitlesIn(VaultPath, "pw"));
        // Backups: the password-only original and the hardware-bound one before unbinding.
        var bound = Backups().Where(b => VaultFormat.HardwareSlot(File.ReadAllBytes(b)) == 1);
        Assert.Equal(["Mail"], TitlesIn(Assert.Single(bound), "pw", null, key));
    }

    [Fact]
    public void Lock_HeldWhileOpen_OtherHolderNamed_ReleasedOnDispose()
    {
        var lockPath = VaultLock.LockPathFor(VaultPath);
        var s = CreateWith("Mail");
        // The lock file exists from Create until Dispose, and OtherHolder ignores the lock this
        // process holds.
        Assert.True(File.Exists(lockPath));
        Assert.Null(VaultLock.OtherHolder(VaultPath));
        s.Dispose();
        Assert.False(File.Exists(lockPath));

        // The same machine and user with a different process id makes this look like another
        // holder.
        var other = new VaultLock.Holder(Environment.MachineName, Environment.UserName, Environment.ProcessId + 1, DateTimeOffset.UtcNow);
        File.WriteAllText(lockPath, JsonSerializer.Serialize(other));
        // OtherHolder reads the holder back from the JSON in the lock file.
        Assert.Equal(other.ProcessId, VaultLock.OtherHolder(VaultPath)?.ProcessId);
    }

    [Fact]
    public void KeyFile_CreateNewRefusesOverwrite_CopyCheckedWritesSameBytes()
    {
        var path = Path.Combine(_dir, "k.cskey");
        var data = KeyFile.CreateNew(path);
        // At least 32 bytes are returned, and the same bytes are written to the file.
        Assert.True(data.Length >= 32);
        Assert.Equal(data, File.ReadAllBytes(path));
        // A second CreateNew on the same path throws IOException and leaves the first key
        // untouched.
        Assert.Throws<IOException>(() => KeyFile.CreateNew(path));
        Assert.Equal(data, File.ReadAllBytes(path));

        var copy = Path.Combine(_dir, "copy.cskey");
        // CopyChecked writes the given bytes to the new path, and the next line confirms an exact
        // copy.
        KeyFile.CopyChecked(data, copy);
        Assert.Equal(data, File.ReadAllBytes(copy));
    }
}
