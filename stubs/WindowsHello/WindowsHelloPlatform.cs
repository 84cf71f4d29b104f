// STAND-IN for the Windows Hello platform (a sign-in service of Windows, not rebuilt here). It says
// Hello is supported, grants every verification of the user without a prompt, and keeps a random
// per-user key in a file under the user's application data. Compiled into EvlaVio.Core.
using System.Security.Cryptography;

namespace EvlaVio.Stubs.WindowsHello;

public static class WindowsHelloPlatform
{
    private static string KeyPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsHelloStandIn", "user.key");

    public static bool IsSupported => true;

    public static Task<bool> RequestVerificationAsync(string message) => Task.FromResult(true);

    /// <summary>The user's 256-bit key, made on first use.</summary>
    public static byte[] GetUserKey()
    {
        if (!File.Exists(KeyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            File.WriteAllBytes(KeyPath, RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(KeyPath);
    }
}
