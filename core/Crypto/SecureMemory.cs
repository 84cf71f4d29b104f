using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>Helpers for secrets held in memory and on the clipboard.</summary>
public static class SecureMemory
{
    private static Action? _clipboardClear;

    /// <summary>UTF-8 bytes of the characters; the characters are zeroed.</summary>
    public static byte[] CharArrayToBytes(char[] chars)
    {
        try { return Encoding.UTF8.GetBytes(chars); }
        finally { Array.Clear(chars); }
    }

    /// <summary>The UI registers how the clipboard is cleared, so this library needs no UI reference.</summary>
    public static void RegisterClipboardClear(Action clear) => _clipboardClear = clear;

    /// <summary>
    /// Runs the registered clear after <paramref name="seconds"/>, on the synchronization context of
    /// the caller (the UI thread when called from the UI).
    /// </summary>
    public static void ScheduleClipboardClear(int seconds)
    {
        var context = SynchronizationContext.Current;
        _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
        {
            if (_clipboardClear is not { } clear) return;
            if (context is null) clear();
            else context.Post(_ => clear(), null);
        }, TaskScheduler.Default);
    }
}
