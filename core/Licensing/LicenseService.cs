/*
 * Holds the licence key from settings.json, a grant from the server cached in license.dat beside
 * it, and a status worked out from that grant's expiry date. LoadAsync reads both files without
 * using the network. ActivateAsync, RefreshAsync and DeactivateAsync post to the server and then
 * either accept the reply, which rewrites the cache and the status, or reject it, which deletes
 * the cache and sets Invalid. The cache is an HMAC-SHA256 keyed from the machine id, followed by
 * the JSON payload. Call LoadAsync first, because RefreshAsync and DeactivateAsync send the key it
 * loads.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Licensing;

public enum LicenseStatus
{
    NotActivated,
    Valid,
    ExpiringSoon,
    GracePeriod,
    /// <summary>
    /// An alias: Grace and GracePeriod share one value, so the two compare equal.
    /// </summary>
    Grace = GracePeriod,
    Expired,
    Missing,
    Invalid,
}

/// <summary>
/// When the server sends no expiry, AcceptAsync stores DateTime.MinValue. That gives int.MaxValue
/// days, which StatusOf reads as Valid.
/// </summary>
public sealed record LicenseInfo(string Customer, DateTime ExpiryDate, int Seats, bool IsCorporate)
{
    /// <summary>Whole days from today to the expiry date (negative once past it).</summary>
    public int DaysUntilExpiry => ExpiryDate == DateTime.MinValue ? int.MaxValue : (ExpiryDate.Date - DateTime.Today).Days;
}

/// <summary>
/// The licence: the key in settings.json, a licence the server granted cached beside it (sealed to
/// this machine and user, so an edited or copied cache reads as Missing), and the licence server
/// that activates, refreshes and deactivates keys over JSON and HTTP.
/// </summary>
public sealed class LicenseService
{
    private const int ExpiringSoonDays = 14, GraceDays = 7;
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly string _settingsPath, _cachePath, _serverUrl;
    private readonly HttpClient _http;
    private readonly Action<AuditEvent, string>? _auditLog;
    private string _key = "";
    private LicenseStatus _status = LicenseStatus.NotActivated;

    public LicenseService(string settingsPath, string serverUrl, HttpClient? httpClient, Action<AuditEvent, string>? auditLog)
    {
        _settingsPath = settingsPath;
        // If the settings path has no directory part, the cache becomes a bare license.dat
        // relative to the current directory.
        _cachePath = Path.Combine(Path.GetDirectoryName(settingsPath) ?? "", "license.dat");
        // Trailing slashes are removed so the URL built in PostAsync has exactly one slash before
        // api.
        _serverUrl = serverUrl.TrimEnd('/');
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _auditLog = auditLog;
    }

    /// <summary>While a licence is cached, worked out from today's date each time it is read.</summary>
    public LicenseStatus CurrentStatus
    {
        // While a grant is cached, the status is recomputed on every read, so an open app moves
        // from Valid to ExpiringSoon without a reload. The stored field matters only when no grant
        // is cached: NotActivated, Missing or Invalid.
        get => CurrentInfo is null ? _status : StatusOf(CurrentInfo);
        private set => _status = value;
    }
    public LicenseInfo? CurrentInfo { get; private set; }
    /// <summary>Stable for this machine and user: 64 hex characters.</summary>
    public string MachineId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}")));

    /// <summary>Works offline, from the key in settings.json and the sealed cache.</summary>
    public async Task LoadAsync()
    {
        _key = "";
        if (File.Exists(_settingsPath))
        {
            using var settings = JsonDocument.Parse(await File.ReadAllBytesAsync(_settingsPath));
            if (settings.RootElement.TryGetProperty("LicenseKey", out var key)) _key = key.GetString() ?? "";
        }
        // With no key the cache is never read, and the status is NotActivated rather than Missing.
        var info = _key.Length == 0 ? null : await ReadCacheAsync();
        CurrentInfo = info;
        CurrentStatus = _key.Length == 0 ? LicenseStatus.NotActivated : info is null ? LicenseStatus.Missing : StatusOf(info);
        Audit(AuditEvent.LicenseChecked, $"License status: {CurrentStatus}.");
    }

    public async Task<(bool Success, string Message)> ActivateAsync(string key, string name, string email, string company)
    {
        ServerReply reply;
        try { reply = await PostAsync("activate", new { key, machineId = MachineId, name, email, company }); }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            Audit(AuditEvent.LicenseRejected, "Activation failed: the license server could not be reached.");
            return (false, "The license server could not be reached. Check the connection and try again.");
        }
        // A refusal goes through Reject, which deletes the existing cache and sets Invalid even
        // when another key was loaded before.
        if (!reply.Success) return (false, Reject("Activation", reply));
        // The key must be set before AcceptAsync, because the cache it writes records _key and
        // ReadCacheAsync later compares against it.
        _key = key;
        await AcceptAsync(reply);
        Audit(AuditEvent.LicenseActivated, $"License activated for {CurrentInfo!.Customer}.");
        return (true, reply.Message ?? "License activated.");
    }

    /// <summary>Releases this machine's seat; throws when the server cannot be reached or refuses.</summary>
    public async Task DeactivateAsync()
    {
        // Errors reaching the server are not caught here, so the cache and key stay untouched and
        // the exception reaches the caller.
        var reply = await PostAsync("deactivate", new { key = _key, machineId = MachineId });
        if (!reply.Success)
            throw new InvalidOperationException(Reject("Deactivation", reply));
        // The cache is deleted only after the server has confirmed the release of the seat.
        File.Delete(_cachePath);
        _key = "";
        CurrentInfo = null;
        CurrentStatus = LicenseStatus.NotActivated;
        Audit(AuditEvent.LicenseDeactivated, "License deactivated.");
    }

    /// <summary>Asks the server for the licence's current state; false when it cannot be reached, throws when it refuses.</summary>
    public async Task<bool> RefreshAsync()
    {
        ServerReply reply;
        // When the server is unreachable, the cached grant and the status computed from it stay in
        // force.
        try { reply = await PostAsync("refresh", new { key = _key, machineId = MachineId }); }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            Audit(AuditEvent.LicenseChecked, $"Refresh failed: the license server could not be reached; status stays {CurrentStatus}.");
            return false;
        }
        if (!reply.Success)
            throw new InvalidOperationException(Reject("Refresh", reply));
        await AcceptAsync(reply);
        Audit(AuditEvent.LicenseChecked, $"License refreshed: {CurrentStatus}.");
        return true;
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private sealed record ServerReply(bool Success, string? Message, string? Customer, DateTime? ExpiryDate, int Seats, bool IsCorporate);

    private sealed record CachedLicense(string Key, string MachineId, LicenseInfo Info);

    /// <summary>
    /// With 7 grace days and 14 warning days: 15 or more days left is Valid, 0 to 14 is
    /// ExpiringSoon, -1 to -7 is GracePeriod, and -8 or fewer is Expired.
    /// </summary>
    private static LicenseStatus StatusOf(LicenseInfo info) => info.DaysUntilExpiry switch
    {
        < -GraceDays => LicenseStatus.Expired,
        < 0 => LicenseStatus.GracePeriod,
        <= ExpiringSoonDays => LicenseStatus.ExpiringSoon,
        _ => LicenseStatus.Valid,
    };

    private async Task<ServerReply> PostAsync(string action, object request)
    {
        // The HTTP status code is not inspected: whatever body comes back is parsed as a
        // ServerReply, and a body that is not JSON throws JsonException.
        using var response = await _http.PostAsJsonAsync($"{_serverUrl}/api/{action}", request, Web);
        return await response.Content.ReadFromJsonAsync<ServerReply>(Web)
               ?? throw new HttpRequestException("The license server sent an empty answer.");
    }

    /// <summary>
    /// A garbled or non-JSON answer counts as unreachable, so it leaves the licence as it was
    /// instead of being treated as a refusal. TaskCanceledException covers the client's 20-second
    /// default timeout.
    /// </summary>
    private static bool IsUnreachable(Exception ex) => ex is HttpRequestException or TaskCanceledException or JsonException;

    private async Task AcceptAsync(ServerReply reply)
    {
        var info = new LicenseInfo(reply.Customer ?? "", reply.ExpiryDate ?? DateTime.MinValue, reply.Seats, reply.IsCorporate);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new CachedLicense(_key, MachineId, info));
        // The layout is the 32-byte HMAC followed by the payload, which is what ReadCacheAsync
        // checks.
        await File.WriteAllBytesAsync(_cachePath, [.. Seal(payload), .. payload]);
        CurrentInfo = info;
        CurrentStatus = StatusOf(info);
    }

    /// <summary>The server refused: the cached licence is dropped and the status becomes Invalid.</summary>
    private string Reject(string what, ServerReply reply)
    {
        var message = reply.Message ?? "The license server refused the request.";
        File.Delete(_cachePath);
        CurrentInfo = null;
        CurrentStatus = LicenseStatus.Invalid;
        Audit(AuditEvent.LicenseRejected, $"{what} refused: {message}");
        return message;
    }

    private async Task<LicenseInfo?> ReadCacheAsync()
    {
        if (!File.Exists(_cachePath)) return null;
        var data = await File.ReadAllBytesAsync(_cachePath);
        // The stored MAC is compared with one recomputed over the rest of the file. A file of 32
        // bytes or fewer has no payload and reads as missing.
        if (data.Length <= 32 || !CryptographicOperations.FixedTimeEquals(data.AsSpan(0, 32), Seal(data[32..]))) return null;
        try
        {
            var cached = JsonSerializer.Deserialize<CachedLicense>(data.AsSpan(32));
            // A cache that matches its MAC but was written for another key or another machine id
            // still reads as missing.
            return cached is not null && cached.Key == _key && cached.MachineId == MachineId ? cached.Info : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The HMAC key comes only from the machine id, so a cache copied from another machine or user
    /// fails the check.
    /// </summary>
    private byte[] Seal(byte[] payload) => HMACSHA256.HashData(Encoding.UTF8.GetBytes("license-cache|" + MachineId), payload);

    private void Audit(AuditEvent auditEvent, string detail) => _auditLog?.Invoke(auditEvent, detail);
}
