using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace CodeSafe.Core;

public sealed class KdbxCredentialsException : Exception
{
    /// <summary>
    /// Wrong password and wrong key file give the same message, so the caller cannot tell which
    /// failed.
    /// </summary>
    public KdbxCredentialsException() : base(Texts.T("Falsches Passwort oder falsche Schlüsseldatei für die KeePass-Datei.")) { }
}

/// <summary>
/// SkippedAttachments and AttachmentsImported are separate counts; the latter defaults to zero.
/// </summary>
public sealed record KdbxImportResult(int Imported, int SkippedRecycleBin, int SkippedAttachments, IReadOnlyList<string> CreatedGroups, int AttachmentsImported = 0);
