/*
 * Keeps an encrypted file vault on an SMB share, plus its local settings and audit log. A master
 * password unwraps a random data key stored in vault.json. That key seals the JSON list of entries
 * in index.bin and encrypts each file's payload under data/, named by the entry id. Callers
 * connect first, then create or unlock; every browse, change and transfer needs the key, and each
 * index change rewrites the whole sealed index through one semaphore. Locking zeroes the key,
 * empties the entries and cancels transfers, whether on request, after a password change or from
 * the idle timer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Services;

/// <summary>
/// The vault: settings and audit log on this PC, and on the NAS (under the vault root) a config that
/// holds the data key wrapped by the master password, the encrypted index and one encrypted payload
/// per file under data/. Folders live only in the index.
/// </summary>
public sealed class VaultService : IAsyncDisposable
{
    /// <summary>
    /// Payloads are written as data/&lt;id&gt;.partial and renamed to data/&lt;id&gt; only when
    /// complete, so a .partial name marks an unfinished upload; ConnectAsync deletes these and the
    /// integrity check ignores them.
    /// </summary>
    private const string ConfigFile = "vault.json", IndexFile = "index.bin", DataFolder = "data", PartialSuffix = ".partial";
    /// <summary>
    /// Five wrong passwords in a row start a 30-second lockout; the counter is reset when the
    /// lockout starts, so after it ends another five attempts are allowed.
    /// </summary>
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passed as context to Cipher.Seal and Cipher.Open; the wrapped key and the index each use
    /// their own, and opening must use the same context that sealing used.
    /// </summary>
    private static readonly byte[] KeyWrapContext = "vault-key"u8.ToArray(), IndexContext = "vault-index"u8.ToArray();

    private readonly DiagnosticLogger _logger;
    private readonly string _dataFolder;
    private readonly SynchronizationContext? _context;
    /// <summary>
    /// Guards _dataKey, _entries, _lockCts and audit-log appends; it is held only for short
    /// synchronous work, never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serialises whole index changes including the NAS write, which a lock statement cannot span
    /// because the write is awaited.
    /// </summary>
    private readonly SemaphoreSlim _indexLock = new(1, 1);
    /// <summary>
    /// Ticks every 20 seconds on a pool thread, so an auto-lock can come up to 20 seconds after the
    /// idle limit has passed.
    /// </summary>
    private readonly Timer _autoLockTimer;
    private SmbStorage? _storage;
    private byte[]? _dataKey;
    /// <summary>
    /// Its token is handed to each transfer; LockVault cancels it and swaps in a fresh source for
    /// later transfers.
    /// </summary>
    private CancellationTokenSource _lockCts = new();
    /// <summary>
    /// Holds the decrypted index while unlocked and is empty while locked; unlock and lock replace
    /// the whole list.
    /// </summary>
    private List<VaultEntry> _entries = new();
    private int _failedAttempts;
    private DateTime _lockoutUntil;
    /// <summary>
    /// Refreshed by RequireKey and by transfer progress; AutoLockIfIdle measures idle time from it.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;

    public VaultService(DiagnosticLogger logger, string? dataFolder = null)
    {
        _logger = logger;
        // Without a folder given, settings and the audit log go to a VaultNX folder under the
        // roaming application data folder.
        _dataFolder = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultNX");
        Directory.CreateDirectory(_dataFolder);
        // Events raised through Raise are posted to the context that was current when the service
        // was built, such as a UI thread; with none they run on the raising thread.
        _context = SynchronizationContext.Current;
        _autoLockTimer = new Timer(_ => AutoLockIfIdle(DateTime.UtcNow), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    public event EventHandler? VaultUnlocked;
    public event EventHandler? VaultLocked;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<TransferProgress>? TransferProgressChanged;
    /// <summary>
    /// Carries how many unfinished uploads ConnectAsync removed; like TransferProgressChanged it is
    /// invoked on the calling thread, not through Raise.
    /// </summary>
    public event EventHandler<int>? IncompleteSessionDetected;

    public AppSettings Settings { get; private set; } = new();
    public bool IsConnected => _storage?.IsConnected == true;
    /// <summary>Whether the connected vault root holds a vault.</summary>
    public bool VaultExists { get; private set; }
    public bool IsUnlocked => _dataKey is not null;
    public bool IsUnlockLockedOut => DateTime.UtcNow < _lockoutUntil;
    public TimeSpan LockoutRemaining => IsUnlockLockedOut ? _lockoutUntil - DateTime.UtcNow : TimeSpan.Zero;
    /// <summary>When set, unlocking needs a Valid, ExpiringSoon or GracePeriod licence.</summary>
    public LicenseService? LicenseService { get; set; }

    private string SettingsPath => Path.Combine(_dataFolder, "settings.json");

    // ── Settings and audit ──────────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        // Without a settings file the defaults stay; a file holding JSON null also yields
        // defaults, and a missing Connections value is replaced with an empty one.
        if (!File.Exists(SettingsPath)) return;
        await using var file = File.OpenRead(SettingsPath);
        Settings = await JsonSerializer.DeserializeAsync<AppSettings>(file) ?? new AppSettings();
        Settings.Connections ??= new();
    }

    public async Task SaveSettingsAsync()
    {
        // File.Create truncates any earlier settings file before the new JSON is written.
        await using var file = File.Create(SettingsPath);
        await JsonSerializer.SerializeAsync(file, Settings, new JsonSerializerOptions { WriteIndented = true });
    }

    public void AuditLog(AuditEvent auditEvent, string detail)
    {
        // The lock keeps appends from several threads from interleaving; timestamps are in local
        // time.
        lock (_gate)
            File.AppendAllText(Path.Combine(_dataFolder, "audit.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{auditEvent}] {detail}{Environment.NewLine}");
    }

    // ── Connection and vault creation ───────────────────────────────────────

    /// <summary>Connects to the NAS, notes whether a vault is there and removes upload leftovers of an earlier session.</summary>
    public async Task ConnectAsync(NasConnectionConfig connection)
    {
        // An empty stored password means none was saved; anything else is DPAPI data read through
        // UnprotectPassword.
        var password = connection.EncryptedPassword.Length == 0 ? "" : UnprotectPassword(connection.EncryptedPassword);
        var storage = new SmbStorage(connection.Host, connection.ShareName, connection.VaultRoot,
            connection.Username, password, connection.Domain, connection.Port);
        // If connecting fails, the new storage is disposed and the previous connection, key and
        // vault state are left untouched.
        try { await storage.ConnectAsync(); }
        catch { storage.Dispose(); throw; }

        // Only after a successful connect is the vault locked, since its key and entries belong to
        // the previous connection's vault; the old storage is disposed afterwards.
        LockVault();
        _storage?.Dispose();
        _storage = storage;
        // A vault counts as present when vault.json exists at the root; CreateVaultAsync writes
        // that file last.
        VaultExists = await storage.ExistsAsync(ConfigFile);
        AuditLog(AuditEvent.NasConnected, $@"\\{connection.Host}\{connection.ShareName}\{connection.VaultRoot}");
        RaiseStatus($@"Connected to \\{connection.Host}\{connection.ShareName}");

        // Leftover .partial payloads come from uploads that never reached their rename, for
        // example when the process ended mid-transfer; a root without a data folder has none to
        // remove.
        if (!await storage.ExistsAsync(DataFolder)) return;
        int removed = 0;
        foreach (var item in await storage.ListAsync(DataFolder))
        {
            if (!item.Name.EndsWith(PartialSuffix, StringComparison.Ordinal)) continue;
            await storage.DeleteAsync($"{DataFolder}/{item.Name}");
            removed++;
        }
        if (removed == 0) return;
        AuditLog(AuditEvent.IncompleteUploadsRemoved, $"{removed} incomplete upload(s) removed.");
        // Raised only when at least one leftover was deleted.
        IncompleteSessionDetected?.Invoke(this, removed);
    }

    private static string UnprotectPassword(byte[] encrypted)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Saved NAS passwords are protected with Windows DPAPI and can only be read on Windows.");
        // Uses CurrentUser scope and no extra entropy, so the data must have been protected by the
        // same Windows user.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Writes a new vault (config and empty index) at the connected vault root; refuses when one exists.</summary>
    public async Task CreateVaultAsync(byte[] password)
    {
        var storage = RequireStorage();
        if (await storage.ExistsAsync(ConfigFile))
            throw new InvalidOperationException("A vault already exists at this location.");
        // The data key is random and independent of the password, which only wraps it; a later
        // password change re-wraps this same key.
        var dataKey = RandomNumberGenerator.GetBytes(Cipher.KeySize);
        try
        {
            // Key derivation runs on the thread pool so the caller's thread is not blocked by it.
            var config = await Task.Run(() => NewConfig(password, dataKey));
            // The config is written last: if any earlier step fails there is still no vault.json,
            // so no vault is reported and creation can be retried.
            await storage.CreateFolderAsync(DataFolder);
            await WriteReplacingAsync(storage, IndexFile, SealIndex(dataKey, []));
            await storage.WriteAllBytesAsync(ConfigFile, JsonSerializer.SerializeToUtf8Bytes(config));
        }
        finally { CryptographicOperations.ZeroMemory(dataKey); }
        // The new vault stays locked; the caller must unlock it with the same password.
        VaultExists = true;
        AuditLog(AuditEvent.VaultCreated, "New vault created.");
    }

    // ── Unlock, lock, password ──────────────────────────────────────────────

    public async Task<bool> UnlockWithPasswordAsync(byte[] password)
    {
        // The licence gate applies only when a LicenseService is set; any status other than the
        // three listed refuses the unlock before the password is tried.
        if (LicenseService is { CurrentStatus: not (LicenseStatus.Valid or LicenseStatus.ExpiringSoon or LicenseStatus.GracePeriod) } license)
            throw new InvalidOperationException($"The vault cannot be unlocked: the license is {license.CurrentStatus}. Activate a valid license in Settings.");
        // During a lockout the password is not checked at all, so attempts in that window neither
        // succeed nor count.
        if (IsUnlockLockedOut)
            throw new InvalidOperationException($"Too many failed attempts. Wait {LockoutRemaining.TotalSeconds:F0}s before retrying.");
        var storage = RequireStorage();
        var config = await ReadConfigAsync(storage);
        var key = await Task.Run(() => TryUnwrap(password, config));
        // A null key means the password did not unwrap the data key.
        if (key is null)
        {
            // Worked case: after four wrong passwords the counter is 4; the fifth makes it 5,
            // which resets it to 0 and blocks unlocking for 30 seconds, and the audit entry says
            // so.
            if (++_failedAttempts >= MaxFailedAttempts)
            {
                _failedAttempts = 0;
                _lockoutUntil = DateTime.UtcNow + LockoutDuration;
            }
            AuditLog(AuditEvent.UnlockFailed, IsUnlockLockedOut ? "Wrong master password; unlocking locked out for 30 s." : "Wrong master password.");
            return false;
        }
        _failedAttempts = 0;

        List<VaultEntry> entries;
        try
        {
            // A missing index (FileNotFoundException from the storage), one that fails to decrypt,
            // or bad JSON all end as InvalidDataException, with the unwrapped key zeroed and the
            // vault still locked.
            var index = Cipher.Open(key, await storage.ReadAllBytesAsync(IndexFile), IndexContext);
            entries = JsonSerializer.Deserialize<List<VaultEntry>>(index) ?? new();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FileNotFoundException)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("The vault index on the NAS is missing or damaged.", ex);
        }
        // Key and entries are published together under _gate so no reader sees the key paired with
        // another vault's entries.
        lock (_gate)
        {
            _entries = entries;
            _dataKey = key;
        }
        _lastActivity = DateTime.UtcNow;
        AuditLog(AuditEvent.VaultUnlocked, "Vault unlocked.");
        // Goes through Raise so handlers run on the captured context.
        Raise(() => VaultUnlocked?.Invoke(this, EventArgs.Empty));
        RaiseStatus("Vault unlocked.");
        return true;
    }

    /// <summary>Checks the master password without unlocking.</summary>
    public async Task<bool> VerifyPasswordAsync(byte[] password)
    {
        // Leaves the failed-attempt counter and the lockout alone, and needs a connection but not
        // an unlocked vault.
        var config = await ReadConfigAsync(RequireStorage());
        var key = await Task.Run(() => TryUnwrap(password, config));
        if (key is null) return false;
        CryptographicOperations.ZeroMemory(key);
        return true;
    }

    /// <summary>Forgets the data key and the index, and cancels running transfers. Does nothing when already locked.</summary>
    public void LockVault()
    {
        CancellationTokenSource locked;
        lock (_gate)
        {
            // When already locked there is no audit entry and no events, so repeated calls such as
            // those from ConnectAsync and DisposeAsync stay quiet.
            if (_dataKey is null) return;
            // The key is zeroed in place before the reference is dropped; running transfers hold
            // their own copies from TransferKey.
            CryptographicOperations.ZeroMemory(_dataKey);
            _dataKey = null;
            _entries = new();
            (locked, _lockCts) = (_lockCts, new());
        }
        // Cancelled outside _gate because CancellationTokenSource.Cancel runs registered callbacks
        // synchronously; transfers linked to this token stop, while later ones link to the fresh
        // source.
        locked.Cancel();
        AuditLog(AuditEvent.VaultLocked, "Vault locked.");
        Raise(() => VaultLocked?.Invoke(this, EventArgs.Empty));
        RaiseStatus("Vault locked.");
    }

    /// <summary>
    /// Re-wraps the data key under the new password (no file is re-encrypted), turns Windows Hello off
    /// (the password it keeps is stale) and locks the vault.
    /// </summary>
    public async Task ChangeMasterPasswordAsync(byte[] currentPassword, byte[] newPassword)
    {
        var storage = RequireStorage();
        var config = await ReadConfigAsync(storage);
        // The data key stays the same, so the index and payloads remain readable; only vault.json
        // is rewritten.
        var key = await Task.Run(() => TryUnwrap(currentPassword, config))
                  ?? throw new InvalidOperationException("The current master password is incorrect.");
        try
        {
            // NewConfig draws a fresh salt, so the new wrapping shares no salt with the old one.
            var updated = await Task.Run(() => NewConfig(newPassword, key));
            // Writing vault.json.new and renaming it over the old file leaves the NAS with either
            // the old or the new config, never a half-written one.
            await storage.WriteAllBytesAsync(ConfigFile + ".new", JsonSerializer.SerializeToUtf8Bytes(updated));
            await storage.RenameAsync(ConfigFile + ".new", ConfigFile);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        WindowsHelloSetupService.Disable();
        AuditLog(AuditEvent.PasswordChanged, "Master password changed.");
        // Locking last forces a fresh unlock with the new password.
        LockVault();
    }

    /// <summary>Locks the vault once Settings.AutoLockMinutes (0 = never) have passed without a vault operation.</summary>
    internal void AutoLockIfIdle(DateTime utcNow)
    {
        var minutes = Settings.AutoLockMinutes;
        // Worked case: AutoLockMinutes 5 and last activity at 12:00:00 UTC; a tick at 12:04:50
        // sees 4m50s and does nothing, while the tick at 12:05:10 sees 5m10s and locks.
        if (IsUnlocked && minutes > 0 && utcNow - _lastActivity >= TimeSpan.FromMinutes(minutes))
            LockVault();
    }

    // ── Browsing ────────────────────────────────────────────────────────────

    /// <summary>The entries of a folder; null or "/" is the root, other paths look like "/a/b".</summary>
    public List<VaultEntry> ListFolder(string? path)
    {
        // RequireKey throws while locked and also counts the listing as activity.
        RequireKey();
        lock (_gate)
        {
            // An unknown folder, or a path that runs through a file, throws
            // DirectoryNotFoundException.
            var folderId = ResolveFolder(path);
            // Returns a new list, so adding to or removing from it does not change the index.
            return _entries.Where(e => e.ParentId == folderId).ToList();
        }
    }

    public List<VaultEntry> ListStarred()
    {
        RequireKey();
        lock (_gate) return _entries.Where(e => e.IsStarred).ToList();
    }

    /// <summary>The files most recently uploaded or downloaded, newest first.</summary>
    public List<VaultEntry> ListRecent(int count)
    {
        RequireKey();
        // LastOpenedAt is set on upload and after each download, so those set the order; a count
        // of zero or less gives an empty list.
        lock (_gate) return _entries.Where(e => e.IsFile).OrderByDescending(e => e.LastOpenedAt).Take(count).ToList();
    }

    /// <summary>The entry with this id, or null (also while locked).</summary>
    public VaultEntry? GetEntry(string id)
    {
        // There is no RequireKey here: while locked _entries is empty, so the result is null, and
        // idle time is not reset.
        lock (_gate) return _entries.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>
    /// The result is the new starred state; an unknown id throws FileNotFoundException from Find,
    /// and then nothing is written.
    /// </summary>
    public Task<bool> ToggleStarAsync(string id) => ChangeIndexAsync(_ =>
    {
        var entry = Find(id);
        return entry.IsStarred = !entry.IsStarred;
    });

    /// <summary>
    /// The parent path is resolved inside the index change, under _gate, so it sees the same
    /// entries the new folder is added to.
    /// </summary>
    public Task<VaultEntry> CreateFolderAsync(string name, string? parentPath) =>
        ChangeIndexAsync(entries => AddFolder(entries, name, ResolveFolder(parentPath)));

    public Task RenameEntryAsync(string id, string newName) => ChangeIndexAsync(_ =>
    {
        var entry = Find(id);
        // Passing the entry's own id lets a rename keep the name or change only its case: for
        // "Report" to "report", FindChild finds the entry itself and CheckName accepts it.
        entry.Name = CheckName(newName, entry.ParentId, entry.Id);
        return entry;
    });

    public async Task DeleteFileAsync(string id)
    {
        // The index is written first; if deleting the payload then fails, the leftover payload is
        // reported as unknown by VerifyDataIntegrityAsync.
        await ChangeIndexAsync(entries => entries.Remove(Find(id)));
        await DeletePayloadAsync(id);
    }

    /// <summary>Deletes the folder and everything below it.</summary>
    public async Task DeleteFolderAsync(string id)
    {
        var removed = await ChangeIndexAsync(entries =>
        {
            // Subtree reads _entries lazily, so it is materialised before RemoveAll changes the
            // list.
            var subtree = Subtree(Find(id)).ToList();
            entries.RemoveAll(subtree.Contains);
            return subtree;
        });
        // Payloads are deleted only after the shortened index is on the NAS; folders have no
        // payload.
        foreach (var file in removed.Where(e => e.IsFile))
            await DeletePayloadAsync(file.Id);
    }

    // ── Transfers ───────────────────────────────────────────────────────────

    /// <summary>
    /// Encrypts a local file into the folder; a file of the same name there is replaced. The payload
    /// is written under a temporary name and renamed once complete. Progress is reported in bytes.
    /// </summary>
    public Task UploadFileAsync(string localPath, string? folderPath, CancellationToken ct, IProgress<long>? progress = null)
    {
        string? parentId;
        // The folder is resolved when this method is called, so a bad path throws from the call
        // itself rather than through the returned task.
        lock (_gate) parentId = ResolveFolder(folderPath);
        return UploadCoreAsync(localPath, parentId, ct, progress is null ? null : progress.Report);
    }

    public Task DownloadFileAsync(string id, string savePath, CancellationToken ct = default, IProgress<long>? progress = null) =>
        DownloadCoreAsync(id, savePath, ct, progress is null ? null : progress.Report);

    /// <summary>Uploads a local folder with its tree into parentPath. A failing file goes into Failures and the rest go on.</summary>
    public async Task UploadFolderAsync(string localFolder, string? parentPath, BulkTransferProgress progress, CancellationToken ct)
    {
        // Trimming a trailing separator makes the root key match what Path.GetDirectoryName
        // returns for its direct subfolders and files: for C:\x\ the key becomes C:\x.
        localFolder = Path.TrimEndingDirectorySeparator(localFolder);
        var files = Directory.GetFiles(localFolder, "*", SearchOption.AllDirectories);
        // Totals come from the local files before any upload and cover every file in the tree.
        progress.Start(files.Length, files.Sum(f => new FileInfo(f).Length));

        string? parentId;
        lock (_gate) parentId = ResolveFolder(parentPath);
        // The top folder takes the local folder's name and reuses a vault folder of that name if
        // the parent already has one.
        var folderIds = new Dictionary<string, string> { [localFolder] = await GetOrCreateFolderAsync(Path.GetFileName(localFolder), parentId) };
        // Ordering by path length puts each folder after its parent, whose path is a strict prefix
        // and so shorter, so the parent's id is already in folderIds: C:\x\a comes before
        // C:\x\a\b.
        foreach (var dir in Directory.GetDirectories(localFolder, "*", SearchOption.AllDirectories).OrderBy(d => d.Length))
            folderIds[dir] = await GetOrCreateFolderAsync(Path.GetFileName(dir), folderIds[Path.GetDirectoryName(dir)!]);

        // Files go one at a time; TransferOneAsync records a failing file and moves on, but
        // cancellation ends the loop.
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(localFolder, file);
            await TransferOneAsync(progress, relative,
                () => UploadCoreAsync(file, folderIds[Path.GetDirectoryName(file)!], ct, progress.AddBytes), ct);
        }
    }

    /// <summary>Downloads a vault folder ("/" = the whole vault) with its tree into localDest. A failing file goes into Failures and the rest go on.</summary>
    public async Task DownloadFolderAsync(string folderPath, string localDest, BulkTransferProgress progress, CancellationToken ct)
    {
        RequireKey();
        List<(VaultEntry Entry, string Relative)> items;
        lock (_gate)
        {
            var folderId = ResolveFolder(folderPath);
            // For the root ("/" resolves to null) every entry is taken; otherwise the folder's
            // subtree without the folder itself, so relative paths start inside it.
            var below = folderId is null ? _entries.ToList() : Subtree(Find(folderId)).Skip(1).ToList();
            // Paths are built while _gate is held, since RelativePath walks _entries.
            items = below.Select(e => (e, RelativePath(e, folderId))).ToList();
        }
        Directory.CreateDirectory(localDest);
        // Folders are created first so empty folders come down too; Directory.CreateDirectory also
        // makes missing parents, so the order of entries does not matter.
        foreach (var (_, dir) in items.Where(i => i.Entry.IsDirectory))
            Directory.CreateDirectory(Path.Combine(localDest, dir));

        var files = items.Where(i => i.Entry.IsFile).ToList();
        // Totals use the plaintext sizes stored in the index.
        progress.Start(files.Count, files.Sum(f => f.Entry.Size));
        foreach (var (entry, relative) in files)
            await TransferOneAsync(progress, relative,
                () => DownloadCoreAsync(entry.Id, Path.Combine(localDest, relative), ct, progress.AddBytes), ct);
    }

    private static async Task TransferOneAsync(BulkTransferProgress progress, string name, Func<Task> transfer, CancellationToken ct)
    {
        // Checked before each file so a cancelled bulk transfer stops between files as well as
        // inside one.
        ct.ThrowIfCancellationRequested();
        progress.BeginFile(name);
        try
        {
            await transfer();
            progress.FileCompleted();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown and ends the whole bulk transfer; any other error is
            // translated and recorded, and the next file goes on.
            progress.FileFailed(name, ErrorTranslator.Translate(ex));
        }
    }

    private async Task UploadCoreAsync(string localPath, string? parentId, CancellationToken ct, Action<long>? onBytes)
    {
        var storage = RequireStorage();
        var name = Path.GetFileName(localPath);
        // An early name check avoids encrypting a file whose name cannot be stored; it is repeated
        // inside the index change because another change may take the name during the upload. A
        // same-named file passes, since it will be replaced.
        lock (_gate) CheckName(name, parentId, null, allowFile: true);
        var info = new FileInfo(localPath);
        // The new entry's Id names its payload and is also passed to the chunked cipher;
        // decryption passes the same id.
        var entry = new VaultEntry { Name = name, ParentId = parentId, Size = info.Length, ModifiedAt = info.LastWriteTime, LastOpenedAt = DateTime.Now };
        var partial = PayloadPath(entry.Id) + PartialSuffix;
        // The linked token stops the upload on the caller's cancellation or on a vault lock.
        var (key, locked) = TransferKey();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, locked);
        try
        {
            await using (var source = File.OpenRead(localPath))
            await using (var target = await storage.CreateAsync(partial))
                await ChunkedCipher.EncryptAsync(source, target, key, entry.Id, Reporter(name, info.Length, onBytes), cts.Token);
            // A cancellation that arrives after the last chunk still stops here, before the
            // partial payload is published.
            cts.Token.ThrowIfCancellationRequested();
            await storage.RenameAsync(partial, PayloadPath(entry.Id));
        }
        catch
        {
            // The partial file is removed on any failure, cancellation included; a failed cleanup
            // is only logged, without awaiting, so the caller sees the original exception.
            try { await storage.DeleteAsync(partial); }
            catch (Exception cleanup) { _ = _logger.LogErrorAsync($"Could not remove the partial upload {partial}: {cleanup.Message}"); }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }

        // The index changes only once the payload is in place; a same-named file is swapped for
        // the new entry in the same change, and its old payload is deleted after the new index is
        // written.
        var replaced = await ChangeIndexAsync(entries =>
        {
            CheckName(name, parentId, null, allowFile: true);
            var existing = FindChild(parentId, name);
            if (existing is not null) entries.Remove(existing);
            entries.Add(entry);
            return existing;
        });
        if (replaced is not null) await DeletePayloadAsync(replaced.Id);
    }

    private async Task DownloadCoreAsync(string id, string savePath, CancellationToken ct, Action<long>? onBytes)
    {
        RequireKey();
        VaultEntry entry;
        lock (_gate) entry = Find(id);
        try
        {
            // File.Create overwrites any existing file at savePath.
            await using var target = File.Create(savePath);
            await ReadPayloadAsync(entry, target, Reporter(entry.Name, entry.Size, onBytes), ct);
        }
        catch
        {
            // On failure, cancellation included, the partly written local file is deleted before
            // the exception is passed on.
            File.Delete(savePath);
            throw;
        }
        // Marks the file as opened now, which moves it up in ListRecent; the index is rewritten
        // for this.
        await ChangeIndexAsync(_ => entry.LastOpenedAt = DateTime.Now);
    }

    /// <summary>Decrypts a file's payload into the stream (the bundle export reads files through this).</summary>
    internal async Task ReadPayloadAsync(VaultEntry entry, Stream target, Action<long>? onBytes, CancellationToken ct)
    {
        // Each call takes its own key copy and zeroes it when done; the lock token cancels the
        // read if the vault locks meanwhile.
        var (key, locked) = TransferKey();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, locked);
        try
        {
            await using var source = await RequireStorage().OpenReadAsync(PayloadPath(entry.Id));
            await ChunkedCipher.DecryptAsync(source, target, key, entry.Id, onBytes, cts.Token);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private Action<long> Reporter(string name, long total, Action<long>? onBytes)
    {
        // done accumulates across calls because the callback receives increments, not totals.
        long done = 0;
        return bytes =>
        {
            done += bytes;
            // Progress counts as activity, so a long transfer is not auto-locked.
            _lastActivity = DateTime.UtcNow;
            onBytes?.Invoke(bytes);
            // Percent is clamped at 100, and an empty file reports 100 at once. Example: total 200
            // with reports of 50 and 150 gives 25 then 100. The event is raised on the transfer's
            // thread, not through Raise.
            TransferProgressChanged?.Invoke(this, new TransferProgress(name, total > 0 ? Math.Min(100, done * 100.0 / total) : 100));
        };
    }

    // ── Integrity ───────────────────────────────────────────────────────────

    /// <summary>Index files without a payload on the NAS are missing; payloads that no entry owns are unknown.</summary>
    public async Task<IntegrityReport> VerifyDataIntegrityAsync() => (await CheckPayloadsAsync()).Report;

    /// <summary>The data check, and every payload decrypted: those that fail are corrupted.</summary>
    public async Task<IntegrityReport> VerifyCryptographicIntegrityAsync(IProgress<int> progress)
    {
        var (report, files) = await CheckPayloadsAsync();
        for (int i = 0; i < files.Count; i++)
        {
            // Decrypting into Stream.Null checks every chunk without keeping plaintext; only a
            // CryptographicException marks a file corrupted, and any other error ends the check.
            try { await ReadPayloadAsync(files[i], Stream.Null, null, CancellationToken.None); }
            catch (CryptographicException) { report.CorruptedFiles.Add(RelativePath(files[i], null)); }
            // Integer percent: with 3 files the reports are 33, 66 and 100. With no files the loop
            // is skipped, so there is no division by zero, and only the final 100 is reported.
            progress.Report((i + 1) * 100 / files.Count);
        }
        progress.Report(100);
        return report;
    }

    private async Task<(IntegrityReport Report, List<VaultEntry> Present)> CheckPayloadsAsync()
    {
        RequireKey();
        // The NAS listing is awaited before taking _gate, which cannot be held across an await.
        var payloads = await ListPayloadIdsAsync();
        var report = new IntegrityReport();
        lock (_gate)
        {
            // Files are split by whether their payload id is on the NAS: the false group is
            // missing, and the true group is returned for decryption.
            var files = _entries.Where(e => e.IsFile).ToLookup(f => payloads.Contains(f.Id));
            report.MissingOnNas.AddRange(files[false].Select(f => RelativePath(f, null)));
            // Any payload whose name matches no entry id is unknown and is reported as
            // data/<name>.
            report.UnknownOnNas.AddRange(payloads.Except(_entries.Select(f => f.Id)).Select(p => $"{DataFolder}/{p}"));
            return (report, files[true].ToList());
        }
    }

    /// <summary>The ids whose complete payload is on the NAS (uploads still under way left out).</summary>
    private async Task<HashSet<string>> ListPayloadIdsAsync() =>
        (await RequireStorage().ListAsync(DataFolder))
            .Where(i => !i.IsDirectory && !i.Name.EndsWith(PartialSuffix, StringComparison.Ordinal))
            .Select(i => i.Name).ToHashSet();

    /// <summary>Removes the index entries whose payload is missing on the NAS; returns how many.</summary>
    public async Task<int> PruneMissingEntriesAsync()
    {
        var payloads = await ListPayloadIdsAsync();
        // Only files are pruned; folders stay even if they end up empty. RemoveAll returns the
        // count.
        int removed = await ChangeIndexAsync(entries => entries.RemoveAll(e => e.IsFile && !payloads.Contains(e.Id)));
        AuditLog(AuditEvent.EntriesPruned, $"{removed} index entr(ies) without payload removed.");
        return removed;
    }

    public ValueTask DisposeAsync()
    {
        // The timer is stopped first so no tick can lock while disposal is under way.
        _autoLockTimer.Dispose();
        LockVault();
        _storage?.Dispose();
        _storage = null;
        return ValueTask.CompletedTask;
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private sealed record VaultConfig(int Version, byte[] Salt, int Iterations, byte[] WrappedKey);

    /// <summary>
    /// Each call draws a new salt; the iteration count is stored in the config, and TryUnwrap
    /// derives with the stored count.
    /// </summary>
    private static VaultConfig NewConfig(byte[] password, byte[] dataKey)
    {
        var salt = RandomNumberGenerator.GetBytes(Cipher.SaltSize);
        var wrappingKey = Cipher.DeriveKey(password, salt);
        // The wrapping key is zeroed once the data key is sealed; version 1 is the only one
        // ReadConfigAsync accepts.
        try { return new VaultConfig(1, salt, Cipher.Iterations, Cipher.Seal(wrappingKey, dataKey, KeyWrapContext)); }
        finally { CryptographicOperations.ZeroMemory(wrappingKey); }
    }

    /// <summary>The data key, or null when the password does not unwrap it.</summary>
    private static byte[]? TryUnwrap(byte[] password, VaultConfig config)
    {
        var wrappingKey = Cipher.DeriveKey(password, config.Salt, config.Iterations);
        // A wrong password shows up as a CryptographicException from Open and is turned into null;
        // other exceptions pass through.
        try { return Cipher.Open(wrappingKey, config.WrappedKey, KeyWrapContext); }
        catch (CryptographicException) { return null; }
        finally { CryptographicOperations.ZeroMemory(wrappingKey); }
    }

    private static async Task<VaultConfig> ReadConfigAsync(SmbStorage storage)
    {
        if (!await storage.ExistsAsync(ConfigFile))
            throw new InvalidOperationException("No vault was found at this location. Create one with the setup wizard.");
        try
        {
            var config = JsonSerializer.Deserialize<VaultConfig>(await storage.ReadAllBytesAsync(ConfigFile));
            // Version must be 1, and iterations, salt and wrapped key must be non-empty; JSON null
            // or missing fields reach the incomplete error below.
            if (config is { Version: 1, Iterations: > 0, Salt.Length: > 0, WrappedKey.Length: > 0 }) return config;
        }
        catch (JsonException ex)
        {
            // Read errors other than JsonException, such as network failures, are passed on
            // unwrapped.
            throw new VaultConfigCorruptException("The vault config on the NAS cannot be read.", ex);
        }
        throw new VaultConfigCorruptException("The vault config on the NAS is incomplete.");
    }

    private static byte[] SealIndex(byte[] key, List<VaultEntry> entries) =>
        Cipher.Seal(key, JsonSerializer.SerializeToUtf8Bytes(entries), IndexContext);

    private static async Task WriteReplacingAsync(SmbStorage storage, string path, byte[] data)
    {
        // Writing beside the target and renaming over it (SmbStorage.RenameAsync replaces) leaves
        // the NAS with the old or the new file, never a half-written one.
        await storage.WriteAllBytesAsync(path + ".new", data);
        await storage.RenameAsync(path + ".new", path);
    }

    /// <summary>Applies a change to the index and writes it to the NAS, one change at a time.</summary>
    private async Task<T> ChangeIndexAsync<T>(Func<List<VaultEntry>, T> change)
    {
        // The semaphore orders whole changes including their NAS write, so an earlier change's
        // index can never overwrite a later one's.
        await _indexLock.WaitAsync();
        try
        {
            T result;
            byte[] index;
            // The change and the sealing happen together under _gate, so the sealed bytes match
            // the entries exactly as this change left them; if change throws, nothing is sealed or
            // written.
            lock (_gate)
            {
                var key = RequireKey();
                result = change(_entries);
                index = SealIndex(key, _entries);
            }
            await WriteReplacingAsync(RequireStorage(), IndexFile, index);
            return result;
        }
        finally { _indexLock.Release(); }
    }

    private async Task<string> GetOrCreateFolderAsync(string name, string? parentId)
    {
        // An existing folder of that name is reused; a file of that name falls through, and
        // CheckName in AddFolder then refuses it.
        lock (_gate)
            if (FindChild(parentId, name) is { IsDirectory: true } existing) return existing.Id;
        return (await ChangeIndexAsync(entries => AddFolder(entries, name, parentId))).Id;
    }

    /// <summary>Adds a new folder; runs under _gate, inside an index change.</summary>
    private VaultEntry AddFolder(List<VaultEntry> entries, string name, string? parentId)
    {
        var folder = new VaultEntry { Name = CheckName(name, parentId, null), ParentId = parentId, IsDirectory = true, ModifiedAt = DateTime.Now };
        entries.Add(folder);
        return folder;
    }

    private async Task DeletePayloadAsync(string id)
    {
        try { await RequireStorage().DeleteAsync(PayloadPath(id)); }
        catch (FileNotFoundException) { /* already gone: nothing to delete */ }
    }

    private static string PayloadPath(string id) => $"{DataFolder}/{id}";

    private SmbStorage RequireStorage() => _storage ?? throw new InvalidOperationException("Not connected to the NAS.");

    /// <summary>A copy of the data key for one transfer (zero it when done) and a token that the next lock cancels.</summary>
    private (byte[] Key, CancellationToken Locked) TransferKey()
    {
        // The copy lets a transfer zero its key when done without touching the vault's key, and
        // keeps the copy usable if LockVault zeroes the original meanwhile.
        lock (_gate) return (RequireKey().ToArray(), _lockCts.Token);
    }

    private byte[] RequireKey()
    {
        // Returns the shared key itself, not a copy, so callers use it under _gate or copy it;
        // every call counts as activity for auto-lock.
        var key = _dataKey ?? throw new InvalidOperationException("The vault is locked.");
        _lastActivity = DateTime.UtcNow;
        return key;
    }

    // The helpers below run under _gate.

    private VaultEntry Find(string id) =>
        _entries.FirstOrDefault(e => e.Id == id) ?? throw new FileNotFoundException("The item no longer exists in the vault.");

    /// <summary>
    /// Names compare case-insensitively, so "A.txt" and "a.txt" cannot sit in the same folder.
    /// </summary>
    private VaultEntry? FindChild(string? parentId, string name) =>
        _entries.FirstOrDefault(e => e.ParentId == parentId && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The trimmed name, refused when empty, holding a path separator, or taken in the folder (a file may be replaced by a file when allowFile).</summary>
    private string CheckName(string name, string? parentId, string? ownId, bool allowFile = false)
    {
        // Example: "  notes.txt " becomes "notes.txt"; empty names, "." and "..", and names
        // containing / or \ are refused with ArgumentException.
        name = name.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0)
            throw new ArgumentException($"'{name}' is not a valid name.");
        var taken = FindChild(parentId, name);
        // ownId lets an entry keep its own name; allowFile lets an upload replace a same-named
        // file, but never a folder.
        if (taken is not null && taken.Id != ownId && !(allowFile && taken.IsFile))
            throw new InvalidOperationException($"An item named '{name}' already exists in this folder.");
        return name;
    }

    private string? ResolveFolder(string? path)
    {
        string? folderId = null;
        // Empty parts are dropped, so null, "", "/" and "/a//b/" work like the root and "/a/b";
        // each part must be a folder, matched case-insensitively.
        foreach (var part in (path ?? "/").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var folder = FindChild(folderId, part);
            if (folder is not { IsDirectory: true })
                throw new DirectoryNotFoundException($"The folder '{path}' does not exist in the vault.");
            folderId = folder.Id;
        }
        return folderId;
    }

    /// <summary>The entry and everything below it, the entry first.</summary>
    private IEnumerable<VaultEntry> Subtree(VaultEntry root)
    {
        yield return root;
        // Depth-first, with each parent before its children; each level's children are copied to a
        // list before recursing.
        foreach (var child in _entries.Where(e => e.ParentId == root.Id).ToList())
            foreach (var below in Subtree(child))
                yield return below;
    }

    /// <summary>The entry's path below the folder (null = root), e.g. "a/b.txt".</summary>
    private string RelativePath(VaultEntry entry, string? folderId)
    {
        var names = new List<string>();
        // Walks up through ParentId until it reaches the folder, the root or a missing parent.
        // Example: b.txt in folder a gives "a/b.txt" relative to the root and "b.txt" relative to
        // a.
        for (var e = entry; e is not null && e.Id != folderId; e = e.ParentId is null ? null : _entries.FirstOrDefault(p => p.Id == e.ParentId))
            names.Insert(0, e.Name);
        return string.Join('/', names);
    }

    private void Raise(Action raise)
    {
        // Post is asynchronous: from another thread the handlers run later on the captured
        // context, after Raise has returned.
        if (_context is null || SynchronizationContext.Current == _context) raise();
        else _context.Post(_ => raise(), null);
    }

    private void RaiseStatus(string message) => Raise(() => StatusChanged?.Invoke(this, message));
}
