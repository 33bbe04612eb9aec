using System.Security.Cryptography;
using Yubico.YubiKey;
using Yubico.YubiKey.Otp;
using Yubico.YubiKey.Otp.Operations;

namespace CodeSafe.App;

/// <summary>Was im Stick steckt — der Anwender braucht es fürs Registrieren.</summary>
public sealed record YubiKeyInfo(
    int Serial,
    string Version,
    bool Slot1Used,
    bool Slot2Used,
    bool Slot2Touch);

/// <summary>Die YubiKeys am Rechner — einer, zum Erkennen, Einlesen und als Zweitschlüssel.</summary>
public static class YubiKeys
{
    /// <summary>
    /// Only 1 maps to Slot.ShortPress. Every other number means slot 2.
    /// </summary>
    internal static Slot ToSlot(int slot) => slot == 1 ? Slot.ShortPress : Slot.LongPress;

    /// <summary>Den einzigen angeschlossenen YubiKey — mit klarer Meldung, wenn keiner steckt oder
    /// mehrere.</summary>
    public static IYubiKeyDevice Find()
    {
        IYubiKeyDevice[] keys;
        try 
            { keys = [.. YubiKeyDevice.FindByTransport(Transport.HidKeyboard)]; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
            { throw new YubiKeyException(Localizer.Format("YubiKeys können nicht gesucht werden: {0}", ex.Message), ex); }
        // More than one key is rejected before checking for none, so the user is never left
        // guessing which key would answer.
        if (keys.Length > 1)
            throw new YubiKeyException(Localizer.Localize("Mehrere YubiKeys stecken. Bitte nur einen einstecken."));
        return keys.Length == 0
            ? throw new YubiKeyException(Localizer.Localize("Kein YubiKey gefunden. Bitte einstecken."))
            : keys[0];
    }

    /// <summary>Liest Seriennummer, Firmware und die Slot-Belegung aus — zum Prüfen vor dem
    /// Schreiben und vor dem Einlesen.</summary>
    public static YubiKeyInfo Inspect()
    {
        IYubiKeyDevice device = Find();
        try
        {
            using var otp = new OtpSession(device);
            // The serial is 0 when the device does not report one.
            return new YubiKeyInfo(
                device.SerialNumber ?? 0,
                device.FirmwareVersion.ToString(),
                otp.IsShortPressConfigured,
                otp.IsLongPressConfigured,
                otp.LongPressRequiresTouch);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not YubiKeyException)
        {
            throw new YubiKeyException(Localizer.Format("Der YubiKey lässt sich nicht lesen: {0}", ex.Message), ex);
        }
    }

    /// <summary>Trägt den Schlüssel in Slot 2 ein — überschreibt, was dort stand, ohne Rückfrage
    /// (der Anwender hat schon warnen lassen).</summary>
    public static void ProgramSlot2(byte[] secret, bool requireTouch)
    {
        // The length is checked before the device is touched. An HMAC-SHA1 key is 20 bytes.
        if (secret.Length != 20) throw new ArgumentException(Localizer.Localize("Das Geheimnis muss 20 Byte lang sein."), nameof(secret));
        IYubiKeyDevice device = Find();
        try
        {
            using var otp = new OtpSession(device);
            otp.ConfigureChallengeResponse(Slot.LongPress)
                .UseHmacSha1()
                .UseKey(secret)
                .UseButton(requireTouch)
                .UseSmallChallenge(false)
                .Execute();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new YubiKeyException(Localizer.Localize("Der YubiKey konnte nicht eingerichtet werden. Ist Slot 2 mit einem Zugangscode geschützt? ") + ex.Message, ex);
        }
    }

    /// <summary>20 zufällige Byte.</summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>40 Hex-Zeichen als Gruppen zu 8 — leicht abzutippen.</summary>
    public static string Format(byte[] secret)
    {
        string hex = Convert.ToHexString(secret);
        return string.Join(" ", Enumerable.Range(0, hex.Length / 8).Select(i => hex.Substring(i * 8, 8)));
    }

    /// <summary>Liest 40 Hex-Zeichen — ignoriert Leerzeichen und Zeilenumbrüche; <c>null</c> bei anderer
    /// Länge.</summary>
    public static byte[]? Parse(string text)
    {
        // Every non-hex character is dropped, not just whitespace. Upper and lower case are both
        // accepted.
        string hex = new(text.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 40) return null;
        return Convert.FromHexString(hex);
    }
}
