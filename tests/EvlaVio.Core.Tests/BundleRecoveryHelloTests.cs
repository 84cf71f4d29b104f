/*
 * Tests three features on a vault from TestVault. The first exports vault files to an encrypted
 * bundle and imports it again with no unlocked vault. The second turns a recovery file plus a
 * one-time code back into the master password. The third unlocks through Windows Hello. The bundle
 * test also makes a wrong key and a truncated bundle fail with cryptographic errors, and the Hello
 * test checks that disabling it or changing the password turns it off.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Tests;

public class BundleRecoveryHelloTests
{
    /// <summary>
    /// Discards progress reports, for the calls whose progress a test does not check.
    /// </summary>
    private static readonly IProgress<(int Pct, string File)> NoProgress = new SyncProgress<(int, string)>(_ => { });

    [Fact]
    public async Task BundleOfTwoVaultFilesImportsByteIdentical()
    {
        await using var test = await TestVault.CreateAsync();
        // One full chunk plus 500 bytes, so the bundle holds a file that spans two chunks.
        var big = RandomNumberGenerator.GetBytes(ChunkedCipher.ChunkSize + 500);
        var files = new[] { await test.UploadAsync("big.bin", big), await test.UploadAsync("small.txt", "hi"u8.ToArray()) };
        var export = new SecureExportService(test.Vault);
        var bundle = Path.Combine(Temp.NewFolder(), "share.avb");
        var key = await export.ExportAsync(files, bundle, null, CancellationToken.None);
        // The key comes back as 64 lowercase hex characters, the form ImportBundleAsync takes
        // back.
        Assert.Matches("^[0-9a-f]{64}$", key);

        // Import needs no vault.
        test.Vault.LockVault();
        var dest = Temp.NewFolder();
        var reports = new List<(int Pct, string File)>();
        await export.ImportBundleAsync(bundle, key, dest, new SyncProgress<(int, string)>(reports.Add), CancellationToken.None);
        Assert.Equal(big, await File.ReadAllBytesAsync(Path.Combine(dest, "big.bin")));
        Assert.Equal("hi"u8.ToArray(), await File.ReadAllBytesAsync(Path.Combine(dest, "small.txt")));
        Assert.Contains(reports, r => r.File == "small.txt");
        Assert.Equal(100, reports[^1].Pct);

        // A random 32-byte key in hex is well formed but wrong, so it must fail the authentication
        // tag check and not produce output.
        var wrongKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        await Assert.ThrowsAsync<AuthenticationTagMismatchException>(() => export.ImportBundleAsync(bundle, wrongKey, Temp.NewFolder(), NoProgress, CancellationToken.None));

        var bytes = await File.ReadAllBytesAsync(bundle);
        // Dropping the last 40 bytes must make the import fail, and small.txt must not be left in
        // the destination.
        await File.WriteAllBytesAsync(bundle, bytes[..^40]);
        var cut = Temp.NewFolder();
        await Assert.ThrowsAnyAsync<CryptographicException>(() => export.ImportBundleAsync(bundle, key, cut, NoProgress, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(cut, "small.txt")), "a file cut off is not left behind");
    }

    [Fact]
    public void RecoveryFileRoundTripsThePassword()
    {
        var (code, file) = VaultPasswordRecovery.GenerateRecoveryFile(TestVault.Password);
        // Four groups of five characters from A-Z and 2-9, joined by hyphens.
        Assert.Matches("^([A-Z2-9]{5}-){3}[A-Z2-9]{5}$", code);
        Assert.Equal(TestVault.Password, VaultPasswordRecovery.RecoverPassword(file, code));
        // Leading spaces, lower case and spaces in place of hyphens are all accepted.
        Assert.Equal(TestVault.Password, VaultPasswordRecovery.RecoverPassword(file, " " + code.ToLowerInvariant().Replace("-", " ")));

        var (otherCode, _) = VaultPasswordRecovery.GenerateRecoveryFile(TestVault.Password);
        // Both a code from another recovery file and a flipped last byte of the file are rejected.
        Assert.ThrowsAny<CryptographicException>(() => VaultPasswordRecovery.RecoverPassword(file, otherCode));
        file[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => VaultPasswordRecovery.RecoverPassword(file, code));
    }

    [Fact]
    public async Task WindowsHelloUnlocksUntilDisabledOrThePasswordChanges()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        var hello = new WindowsHelloAuthProvider();
        await WindowsHelloSetupService.SetupAsync(TestVault.Password);
        Assert.True(WindowsHelloSetupService.IsSetup);
        Assert.True(await hello.IsAvailableAsync());

        // The key bytes Hello returns serve as the master password for UnlockWithPasswordAsync.
        var result = await hello.AuthenticateAsync();
        Assert.True(result.IsSuccess);
        Assert.True(await test.Vault.UnlockWithPasswordAsync(result.KeyBytes!));

        WindowsHelloSetupService.Disable();
        Assert.False(await hello.IsAvailableAsync());
        Assert.Equal(AuthResultStatus.NotAvailable, (await hello.AuthenticateAsync()).Status);

        await WindowsHelloSetupService.SetupAsync(TestVault.Password);
        // Changing the master password must clear the Hello setup.
        await test.Vault.ChangeMasterPasswordAsync(TestVault.Password, "changed"u8.ToArray());
        Assert.False(WindowsHelloSetupService.IsSetup);
    }
}
