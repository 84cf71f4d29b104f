/*
 * Tests LicenseService against the server process of the LicenseServerStandIn fixture, which
 * refuses every request. Where a grant is needed, it uses an in-memory HttpMessageHandler instead.
 * Each test gets its own temp folder, holding settings.json (where StoreKeyAsync writes a key) and
 * license.dat (the licence cache), and its own list of audit events. The tests cover a fresh
 * install, refused and unreachable servers, a tampered cache, the status at points around the
 * expiry date, and a vault that refuses to unlock without an active licence.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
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
        // The port, the last colon-separated part of Url, goes to the server as its command-line
        // argument.
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "EvlaVio.LicenseServerStandIn.dll"), Url.Split(':')[^1] },
            RedirectStandardOutput = true,
        })!;
        // Blocks until the server prints its listening line, so no test sends a request before the
        // listener has started.
        Assert.Contains("listening", _process.StandardOutput.ReadLine());
    }

    public string Url { get; }

    public static int FreePort()
    {
        // Binding port 0 lets the system choose a free loopback port; the probe stops at once so
        // the caller can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _process.Kill();
}

/// <summary>
/// IClassFixture shares one server process across the class, while xUnit builds a new instance per
/// test, so _folder and _audit are fresh in each test.
/// </summary>
public class LicenseServiceTests(LicenseServerStandIn server) : IClassFixture<LicenseServerStandIn>
{
    private readonly string _folder = Temp.NewFolder();
    private readonly List<(AuditEvent Event, string Detail)> _audit = new();

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    /// <summary>
    /// The HttpClient argument is null here; the last argument records every audit event in _audit.
    /// </summary>
    private LicenseService NewService(string url) => new(SettingsPath, url, null, (ev, detail) => _audit.Add((ev, detail)));

    /// <summary>
    /// A settings.json with only a LicenseKey: a key entered earlier, with no licence cached.
    /// </summary>
    private Task StoreKeyAsync(string key) => File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(new { LicenseKey = key }));

    [Fact]
    public async Task FreshInstallIsNotActivated()
    {
        var license = NewService(server.Url);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.NotActivated, license.CurrentStatus);
        Assert.Null(license.CurrentInfo);
        // The machine ID has at least 16 characters and is the same from a second service
        // instance.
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
        // A refused activation writes no license.dat and audits LicenseRejected with the server's
        // message.
        Assert.False(File.Exists(Path.Combine(_folder, "license.dat")));
        Assert.Contains(_audit, a => a.Event == AuditEvent.LicenseRejected && a.Detail.Contains(message));
    }

    [Fact]
    public async Task UnreachableServer()
    {
        // A freshly probed port has no listener, so each request fails to connect.
        var license = NewService($"http://127.0.0.1:{LicenseServerStandIn.FreePort()}");
        await StoreKeyAsync("KEY-1234");
        await license.LoadAsync();
        Assert.False(await license.RefreshAsync());
        // With the server unreachable, RefreshAsync returns false and leaves the status Missing;
        // ActivateAsync also reports failure, but DeactivateAsync throws.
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

        // A refusal from a reachable server throws with the server's message and sets the status
        // to Invalid.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(license.RefreshAsync);
        Assert.StartsWith("Refresh refused", refused.Message);
        Assert.Equal(LicenseStatus.Invalid, license.CurrentStatus);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(license.DeactivateAsync);
        Assert.StartsWith("Deactivation refused", ex.Message);
    }

    [Fact]
    public async Task TamperedCacheReadsAsMissing()
    {
        await StoreKeyAsync("KEY-1234");
        // A cache written by hand that grants an unlimited expiry must not be accepted.
        await File.WriteAllTextAsync(Path.Combine(_folder, "license.dat"),
            new string('0', 64) + JsonSerializer.Serialize(new { Key = "KEY-1234", Info = new { Customer = "X", ExpiryDate = DateTime.MaxValue } }));
        var license = NewService(server.Url);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.Missing, license.CurrentStatus);
    }

    /// <summary>A licence server that grants every request with the expiry date the test sets.</summary>
    private sealed class GrantingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Read on each request, so the test can move the expiry between refreshes.
        /// </summary>
        public DateTime Expiry;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new { success = true, customer = "Ann", expiryDate = Expiry, seats = 1 }),
            });
    }

    [Fact]
    public async Task StatusFollowsTheExpiryDateAndTheVaultRefusesOnceExpired()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        var grant = new GrantingHandler { Expiry = DateTime.Today.AddDays(15) };
        var license = new LicenseService(SettingsPath, "http://license.test", new HttpClient(grant), null);
        Assert.True((await license.ActivateAsync("KEY-1234", "Ann", "ann@example.com", "")).Success);
        test.Vault.LicenseService = license;

        // Fifteen days left reads Valid, 14 and 0 read ExpiringSoon, and 1 and 7 days past read
        // GracePeriod. Eight days past, below, reads Expired, and only then does the vault refuse
        // to unlock.
        foreach (var (days, status) in new[] { (15, LicenseStatus.Valid), (14, LicenseStatus.ExpiringSoon), (0, LicenseStatus.ExpiringSoon),
                                                (-1, LicenseStatus.GracePeriod), (-7, LicenseStatus.GracePeriod) })
        {
            grant.Expiry = DateTime.Today.AddDays(days);
            Assert.True(await license.RefreshAsync());
            Assert.Equal(status, license.CurrentStatus);
        }
        Assert.True(await test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        test.Vault.LockVault();

        grant.Expiry = DateTime.Today.AddDays(-8);
        Assert.True(await license.RefreshAsync());
        Assert.Equal(LicenseStatus.Expired, license.CurrentStatus);
        // The unlock throws with a message naming the licence, and the password is never the
        // cause.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.Contains("license", ex.Message);
    }

    [Fact]
    public async Task VaultRefusesToUnlockWithoutAnActiveLicense()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        var license = NewService(server.Url);
        await license.LoadAsync();
        test.Vault.LicenseService = license;

        // A fresh install stays NotActivated, so the unlock throws and the vault stays locked.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.Contains("license", ex.Message);
        Assert.False(test.Vault.IsUnlocked);
    }
}
