/*
 * Keeps the master password sealed with Cipher under a key from WindowsHelloPlatform, and returns
 * it only after a Windows Hello check. WindowsHelloSetupService writes and deletes the sealed
 * file, and the file's presence is what counts as set up. WindowsHelloAuthProvider checks support
 * and setup, asks the platform to verify the user, and only then unseals. SetupAsync must have run
 * before AuthenticateAsync can succeed, and the password comes back in AuthResult.KeyBytes.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Crypto;
using EvlaVio.Stubs.WindowsHello;

namespace EvlaVio.Core.Auth;

public enum AuthResultStatus { Success, UserCancelled, NotAvailable, Failed }

public sealed record AuthResult(AuthResultStatus Status, string Message, byte[]? KeyBytes = null)
{
    public bool IsSuccess => Status == AuthResultStatus.Success;
}

/// <summary>
/// Keeps the master password sealed (AES-GCM) under the user's Windows Hello key in the app's data
/// folder, so Windows Hello can unlock the vault.
/// </summary>
public static class WindowsHelloSetupService
{
    /// <summary>
    /// Passed as associated data to both Seal and Open, so data sealed under a different context
    /// fails to open even with the same key.
    /// </summary>
    private static readonly byte[] Context = "windows-hello-password"u8.ToArray();

    internal static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultNX", "hello.bin");

    public static bool IsSupported => WindowsHelloPlatform.IsSupported;
    public static bool IsSetup => File.Exists(StorePath);

    public static Task SetupAsync(byte[] password) => Task.Run(() =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // Each setup replaces any earlier file, and a new random nonce is drawn each time.
        File.WriteAllBytes(StorePath, Cipher.Seal(WindowsHelloPlatform.GetUserKey(), password, Context));
    });

    /// <summary>Deletes the stored password.</summary>
    public static void Disable()
    {
        if (IsSetup) File.Delete(StorePath);
    }

    internal static byte[] Unseal() => Cipher.Open(WindowsHelloPlatform.GetUserKey(), File.ReadAllBytes(StorePath), Context);
}

/// <summary>Asks Windows Hello to verify the user, then hands back the stored master password.</summary>
public sealed class WindowsHelloAuthProvider
{
    public Task<bool> IsAvailableAsync() => Task.FromResult(WindowsHelloSetupService.IsSupported && WindowsHelloSetupService.IsSetup);

    public async Task<AuthResult> AuthenticateAsync()
    {
        if (!await IsAvailableAsync())
            return new(AuthResultStatus.NotAvailable, "Windows Hello is not set up. Enable it in Settings.");
        if (!await WindowsHelloPlatform.RequestVerificationAsync("Unlock your vault"))
            return new(AuthResultStatus.UserCancelled, "Windows Hello verification was cancelled.");
        try { return new(AuthResultStatus.Success, "", WindowsHelloSetupService.Unseal()); }
        catch (CryptographicException)
        {
            // Cipher.Open reports a wrong key, an altered file or a truncated file as
            // CryptographicException or a subclass of it, so all three cases end up here.
            return new(AuthResultStatus.Failed, "The password stored for Windows Hello cannot be read. Log in with your master password and enable Windows Hello again.");
        }
    }
}
