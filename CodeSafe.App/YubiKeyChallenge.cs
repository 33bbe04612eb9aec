/*
 * Uses the single attached YubiKey as an IChallengeResponseKey via its OTP HMAC-SHA1
 * challenge-response. Respond checks that the chosen slot is configured and sends the challenge.
 * It returns the response bytes or raises a YubiKeyException carrying a localized message.
 */
using CodeSafe.Core;
using Yubico.YubiKey;

namespace CodeSafe.App;

/// <summary>Etwas ist mit dem YubiKey schiefgelaufen — mit einer verständlichen Meldung.</summary>
public sealed class YubiKeyException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Ein YubiKey als Schlüssel (<see cref="IChallengeResponseKey"/>) für den CodeSafe.</summary>
public sealed class YubiKeyChallenge(int slot, Action? touchNeeded = null) : IChallengeResponseKey
{
    /// <summary>Slot 1 (kurzer Druck, «kurz» am Stick) oder Slot 2 (langer Druck, «lang»).</summary>
    public int Slot { get; } = slot;

    public byte[] Respond(byte[] challenge)
    {
        // Find lies outside the try, so its own YubiKeyException reaches the caller unwrapped.
        IYubiKeyDevice device = YubiKeys.Find();
        try
        {
            using var otp = new Yubico.YubiKey.Otp.OtpSession(device);
            bool requiresTouch;
            // Slot 1 is the short-press slot; every other number is treated as slot 2, matching
            // YubiKeys.ToSlot.
            if (Slot == 1)
            {
                if (!otp.IsShortPressConfigured)
                    throw new YubiKeyException(Localizer.Format("Slot {0} dieses YubiKeys ist leer. Ist es der richtige YubiKey?", Slot));
                requiresTouch = otp.ShortPressRequiresTouch;
            }
            else
            {
                if (!otp.IsLongPressConfigured)
                    throw new YubiKeyException(Localizer.Format("Slot {0} dieses YubiKeys ist leer. Ist es der richtige YubiKey?", Slot));
                requiresTouch = otp.LongPressRequiresTouch;
            }
            var op = otp.CalculateChallengeResponse(YubiKeys.ToSlot(Slot))
                .UseChallenge(challenge)
                .UseYubiOtp(false);
            // A touch prompt is wired up only when the slot demands touch and a callback was
            // supplied.
            if (requiresTouch && touchNeeded != null)
                op = op.UseTouchNotifier(touchNeeded);
            return op.GetDataBytes().ToArray();
        }
        catch (YubiKeyException)
        {
            // This rethrow keeps the empty-slot message from being rewrapped by the general catch
            // below.
            throw;
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            throw new YubiKeyException(Localizer.Localize("Der YubiKey wurde nicht rechtzeitig berührt. Bitte nochmals versuchen."), ex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Anything except OutOfMemoryException becomes a setup hint with the underlying
            // message appended.
            throw new YubiKeyException(
                Localizer.Format("Der YubiKey hat nicht geantwortet. Ist Slot {0} für «Challenge-Response (HMAC-SHA1)» eingerichtet? ({1})", Slot, ex.Message), ex);
        }
    }
}
