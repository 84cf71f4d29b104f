using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Tests;

/// <summary>The licence-server stand-in from stubs/, started on a free loopback port.</summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private readonly Process _process;

    public LicenseServerStandIn()
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "EvlaVio.LicenseServerStandIn.dll"), Url.Split(':')[^1] },
            RedirectStandardOutput = true,
        })!;
        Assert.Contains("listening", _process.StandardOutput.ReadLine());
    }

    public string Url { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _process.Kill();
}

public class LicenseServiceTests(LicenseServerStandIn server) : IClassFixture<LicenseServerStandIn>
{
    private readonly string _folder = Temp.NewFolder();
    private readonly List<(AuditEvent Event, string Detail)> _audit = new();

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    private LicenseService NewService(string url) => new(SettingsPath, url, null, (ev, detail) => _audit.Add((ev, detail)));

    private Task StoreKeyAsync(string key) => File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(new { LicenseKey = key }));

    [Fact]
    public async Task FreshInstallIsNotActivated()
    {
        var license = NewService(server.Url);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.NotActivated, license.CurrentStatus);
        Assert.Null(license.CurrentInfo);
        Assert.True(license.MachineId.Length >= 16);
        Assert.Equal(license.MachineId, NewService(server.Url).MachineId);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerIsInvalidAndCachesNothing()
    {
        var license = NewService(server.Url);
        await license.LoadAsync();
        var (success, message) = await license.ActivateAsync("KEY-1234", "Ann", "ann@example.com", "");
        Assert.False(success);
        Assert.StartsWith("Activation refused", message);
        Assert.Equal(LicenseStatus.Invalid, license.CurrentStatus);
        Assert.False(File.Exists(Path.Combine(_folder, "license.dat")));
        Assert.Contains(_audit, a => a.Event == AuditEvent.LicenseRejected && a.Detail.Contains(message));
    }

    [Fact]
    public async Task UnreachableServer()
    {
        var license = NewService($"http://127.0.0.1:{LicenseServerStandIn.FreePort()}");
        await StoreKeyAsync("KEY-1234");
        await license.LoadAsync();
        Assert.False(await license.RefreshAsync());
        Assert.Equal(LicenseStatus.Missing, license.CurrentStatus);
        var (success, _) = await license.ActivateAsync("KEY-1234", "Ann", "ann@example.com", "");
        Assert.False(success);
        await Assert.ThrowsAsync<HttpRequestException>(license.DeactivateAsync);
    }

    [Fact]
    public async Task RefusedRefreshAndDeactivation()
    {
        await StoreKeyAsync("KEY-1234");
        var license = NewService(server.Url);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.Missing, license.CurrentStatus);

        Assert.True(await license.RefreshAsync());
        Assert.Equal(LicenseStatus.Invalid, license.CurrentStatus);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(license.DeactivateAsync);
        Assert.StartsWith("Deactivation refused", ex.Message);
    }

    [Fact]
    public async Task TamperedCacheReadsAsMissing()
    {
        await StoreKeyAsync("KEY-1234");
        await File.WriteAllTextAsync(Path.Combine(_folder, "license.dat"),
            new string('0', 64) + JsonSerializer.Serialize(new { Key = "KEY-1234", Info = new { Customer = "X", ExpiryDate = DateTime.MaxValue } }));
        var license = NewService(server.Url);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.Missing, license.CurrentStatus);
    }

    [Fact]
    public async Task VaultRefusesToUnlockWithoutAnActiveLicense()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        var license = NewService(server.Url);
        await license.LoadAsync();
        test.Vault.LicenseService = license;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.Contains("license", ex.Message);
        Assert.False(test.Vault.IsUnlocked);
    }
}
