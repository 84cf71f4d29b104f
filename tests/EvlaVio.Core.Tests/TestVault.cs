using System.Text;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

/// <summary>A new vault on a fresh root of the guest share, created and unlocked as the app does it.</summary>
internal sealed class TestVault : IAsyncDisposable
{
    public static readonly byte[] Password = Encoding.UTF8.GetBytes("correct horse battery");

    public string DataFolder { get; } = Temp.NewFolder();
    public NasConnectionConfig Connection { get; } = new() { Host = Nas.Host, ShareName = Nas.GuestShare, Username = "", VaultRoot = Nas.NewRoot() };
    public VaultService Vault { get; }
    /// <summary>Direct access to the vault root, to change things behind the vault's back.</summary>
    public SmbStorage Raw { get; }

    private TestVault()
    {
        Vault = new VaultService(new DiagnosticLogger(DataFolder), DataFolder);
        Raw = Nas.Guest(Connection.VaultRoot);
    }

    public static async Task<TestVault> CreateAsync(bool unlock = true)
    {
        var test = new TestVault();
        await test.Vault.InitializeAsync();
        await test.Vault.ConnectAsync(test.Connection);
        await test.Vault.CreateVaultAsync(Password);
        if (unlock) Assert.True(await test.Vault.UnlockWithPasswordAsync(Password));
        await test.Raw.ConnectAsync();
        return test;
    }

    public async Task<VaultEntry> UploadAsync(string name, byte[] content, string folder = "/")
    {
        var path = Path.Combine(Temp.NewFolder(), name);
        await File.WriteAllBytesAsync(path, content);
        await Vault.UploadFileAsync(path, folder, CancellationToken.None);
        return Vault.ListFolder(folder).Single(e => e.Name == name);
    }

    public async Task<byte[]> DownloadAsync(VaultEntry entry)
    {
        var path = Path.Combine(Temp.NewFolder(), "out");
        await Vault.DownloadFileAsync(entry.Id, path);
        return await File.ReadAllBytesAsync(path);
    }

    public async ValueTask DisposeAsync()
    {
        await Vault.DisposeAsync();
        Raw.Dispose();
    }
}

internal static class Temp
{
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evlavio-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>Reports on the calling thread, so a test sees every value before the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
