using System.Security.Cryptography;
using System.Text;

namespace CodeSafe.Core;

/// <summary>Ein Sicherheitsschlüssel mit Challenge-Response-Platz (HMAC-SHA1).</summary>
public interface IChallengeResponseKey
{
    int Slot { get; }

    byte[] Respond(byte[] challenge);
}

public sealed class HardwareKeyRequiredException(int slot)
    : Exception(Texts.T("Dieser Vault ist an einen Sicherheitsschlüssel gebunden. Stecken Sie den Schlüssel an und drücken Sie ggf. seinen Taster, wenn er blinkt."))
{
    public int Slot { get; } = slot;
}

/// <summary>
/// Builds the 64-byte challenge for a hardware key's challenge–response slot from a vault salt
/// and checks the key's 20-byte answer.
/// </summary>
public static class HardwareKeyChallenge
{
    /// <summary>
    /// The fixed prefix keeps this challenge distinct from other hashes of the same salt.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("CodeSafe YubiKey v1");

    public static byte[] For(ReadOnlySpan<byte> salt)
    {
        var input = new byte[Domain.Length + salt.Length];
        Domain.CopyTo(input, 0);
        salt.CopyTo(input.AsSpan(Domain.Length));
        // SHA-512 yields exactly 64 bytes, the challenge size of the slot.
        return SHA512.HashData(input);
    }

    internal static byte[] Ask(IChallengeResponseKey key, ReadOnlySpan<byte> salt)
    {
        byte[] response = key.Respond(For(salt));
        // Anything but a 20-byte answer is rejected before it can be used as key material.
        if (response.Length != 20)
            throw new CryptographicException(Texts.T("Der YubiKey hat eine unerwartete Antwort geliefert."));
        return response;
    }
}
