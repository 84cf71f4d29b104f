/*
 * Checks that the cipher self-test passes and records exactly one SelfTestPassed audit event. It
 * also checks that SecureMemory turns a password char array into UTF-8 bytes while zeroing the
 * chars, and clears the clipboard later through a registered callback.
 */
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Tests;

public class SelfTestAndMemoryTests
{
    [Fact]
    public async Task CipherSelfTestPassesAndIsAudited()
    {
        var audited = new List<(AuditEvent, string)>();
        await new AppIntegrityChecker((ev, detail) => audited.Add((ev, detail))).VerifyAsync();
        Assert.False(AppIntegrityChecker.IsCorrupted);
        Assert.Equal(AuditEvent.SelfTestPassed, Assert.Single(audited).Item1);
    }

    [Fact]
    public async Task PasswordCharsAreZeroedAndTheClipboardIsClearedLater()
    {
        var chars = "pässword".ToCharArray();
        Assert.Equal("pässword"u8.ToArray(), SecureMemory.CharArrayToBytes(chars));
        Assert.All(chars, c => Assert.Equal('\0', c));

        var cleared = new TaskCompletionSource();
        SecureMemory.RegisterClipboardClear(() => cleared.TrySetResult());
        // With a delay of 1, the callback has not run when the call returns, and the test waits up
        // to ten seconds for it.
        SecureMemory.ScheduleClipboardClear(1);
        Assert.False(cleared.Task.IsCompleted);
        await cleared.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
