/*
 * Copies text to the clipboard together with three marker formats, each a four-byte zero value. It
 * then starts a one-second DispatcherTimer that counts down the configured seconds and raises
 * Countdown on each tick. At zero, ClearIfOurs clears the clipboard only if its text still hashes
 * to the stored SHA-256 value, so text copied in between is kept. _timer and _hash belong to the
 * one pending copy, and a new copy replaces it. Native wraps the DWM attribute call and the query
 * for time since the last input.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace CodeSafe.App;

/// <summary>
/// Kopiert einen Text in die Zwischenablage – zeitlich befristet, und gelöscht wird nur, wenn sie danach noch denselben Text enthält. Mit den Formaten, die den Zwischenablage-Verlauf und die Cloud-Zwischenablage ausschliessen.
/// </summary>
public static class SecureClipboard
{
    static DispatcherTimer? _timer;
    static byte[]? _hash;

    /// <summary>Meldet die noch verbleibenden Sekunden, 0 = abgelaufen.</summary>
    public static event Action<int>? Countdown;

    public static bool Copy(string text)
    {
        // Null or empty text copies nothing and returns false.
        if (string.IsNullOrEmpty(text)) return false;
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        var none = BitConverter.GetBytes(0);
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(none));   // Zwischenablage-Verlauf & Co.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(none));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(none));
        // copy: true keeps the data on the clipboard after the program exits; if every retry
        // fails, no hash is stored and no timer starts.
        if (!Retry(() => Clipboard.SetDataObject(data, copy: true))) return false;

        // Only the hash of the text is kept, never the text itself.
        _hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        int remaining = AppSettings.Current.ClipboardSeconds;
        // Any earlier countdown stops, so only the newest copy is timed.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            remaining--;
            Countdown?.Invoke(remaining);
            if (remaining <= 0) ClearIfOurs();
        };
        _timer.Start();
        Countdown?.Invoke(remaining);
        return true;
    }

    public static void ClearIfOurs()
    {
        _timer?.Stop();
        _timer = null;
        if (_hash is null) return;
        try
        {
            if (Clipboard.ContainsText())
            {
                var current = Clipboard.GetText();
                // The stored and current hashes are compared in fixed time.
                if (CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(current)), _hash))
                    Retry(Clipboard.Clear);
            }
        }
        catch (COMException) { }
        // The hash is dropped even when reading the clipboard failed, so a later call does
        // nothing.
        _hash = null;
        Countdown?.Invoke(0);
    }

    private static bool Retry(Action action)
    {
        // Makes at most 10 attempts 30 ms apart, about 300 ms in all, then returns false.
        for (int i = 0; i < 10; i++)
        {
            try { action(); return true; }
            catch (COMException) { Thread.Sleep(30); }   // Zwischenablage gerade von einem anderen Programm belegt
        }
        return false;
    }
}

/// <summary>Aufrufe von Windows-Funktionen.</summary>
internal static class Native
{
    [DllImport("dwmapi.dll", PreserveSig = true)] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize, dwTime; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>Wie lange keine Eingabe erfolgt ist.</summary>
    public static TimeSpan IdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the query fails, the idle time is reported as zero.
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both values are millisecond tick counters, and the unchecked uint subtraction wraps
        // across rollover; for example, 5 minus 4294967291 gives 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }
}
