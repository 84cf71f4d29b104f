/*
 * Gives the vault a small file API over one SMB share through SMBLibrary's SMB2 client.
 * ConnectAsync logs in, opens the share and makes sure the vault root exists; every later call
 * maps a '/'-separated vault-relative path through Full to a backslash path from the share root.
 * Each operation runs on the thread pool while holding _gate, and the returned streams take the
 * same lock for each read or write, so calls on the client never overlap. NT status codes become
 * FileNotFoundException for not-found cases and IOException otherwise.
 */
using System.Net;
using System.Net.Sockets;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace EvlaVio.Core.Storage;

/// <summary>One entry of a folder listing.</summary>
public sealed record SmbItem(string Name, bool IsDirectory, long Size);

/// <summary>
/// The vault's folder on an SMB share, through SMBLibrary's SMB2 client. Every path is relative to
/// the vault root and uses '/' as separator. Calls on one client are serialised.
/// </summary>
public sealed class SmbStorage : IDisposable
{
    private readonly string _host, _share, _root, _username, _password, _domain;
    private readonly int _port;
    private readonly object _gate = new();
    private SMB2Client? _client;
    private ISMBFileStore? _store;

    public SmbStorage(string host, string share, string vaultRoot, string username, string password, string domain, int port)
    {
        _host = host;
        _share = share;
        // The root is normalised to '/' without outer slashes: \vault\x\ becomes vault/x, and an
        // empty root means the share itself.
        _root = vaultRoot.Replace('\\', '/').Trim('/');
        _username = username;
        _password = password;
        _domain = domain;
        _port = port;
    }

    /// <summary>
    /// Needs both an open share and a live client; DisconnectCore clears both.
    /// </summary>
    public bool IsConnected => _store is not null && _client?.IsConnected == true;

    /// <summary>Connects, logs in (an empty user name logs in as guest), opens the share and creates the vault root when absent.</summary>
    public Task ConnectAsync() => Run(() =>
    {
        // Any earlier session is dropped first so a reconnect does not leave it open.
        DisconnectCore();
        var client = new SMB2Client();
        // SMBLibrary cannot pick a port: 139 means NetBIOS over TCP, anything else direct TCP on 445.
        var transport = _port == 139 ? SMBTransportType.NetBiosOverTCP : SMBTransportType.DirectTCPTransport;
        if (!client.Connect(ResolveHost(), transport))
            throw new IOException($"NAS host '{_host}' is unreachable.");
        // On a failed login or share open the client is logged off or disconnected before
        // throwing, and _client and _store stay null.
        var status = client.Login(_domain, _username, _password);
        if (status != NTStatus.STATUS_SUCCESS)
        {
            client.Disconnect();
            throw new UnauthorizedAccessException($"NAS login failed for user '{_username}' ({status}).");
        }
        var store = client.TreeConnect(_share, out status);
        if (status != NTStatus.STATUS_SUCCESS || store is null)
        {
            client.Logoff();
            client.Disconnect();
            // STATUS_BAD_NETWORK_NAME gets its own message because it means the share name is
            // unknown on that host.
            throw new IOException(status == NTStatus.STATUS_BAD_NETWORK_NAME
                ? $"Share '{_share}' not found on '{_host}'."
                : $"Cannot open share '{_share}' on '{_host}' ({status}).");
        }
        // The fields are set before creating the root because CreateDirectoryCore goes through
        // Store.
        _client = client;
        _store = store;
        var path = "";
        // The root is created one level at a time, so vault/x makes vault and then vault\x;
        // FILE_OPEN_IF keeps folders that already exist.
        foreach (var part in _root.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = path.Length == 0 ? part : path + "\\" + part;
            CreateDirectoryCore(path);
        }
    });

    public Task DisconnectAsync() => Run(DisconnectCore);

    public void Dispose()
    {
        // Dispose is synchronous, so it takes _gate directly instead of going through Run.
        lock (_gate) DisconnectCore();
    }

    public Task<bool> ExistsAsync(string path) => Run(() =>
    {
        // Opens without a directory option, so files and folders are found alike; the handle is
        // closed straight away.
        var status = Store.CreateFile(out var handle, out _, Full(path), AccessMask.GENERIC_READ, 0,
            ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, 0, null);
        if (status == NTStatus.STATUS_SUCCESS)
        {
            Store.CloseFile(handle);
            return true;
        }
        // Only the two not-found statuses mean absent; others, such as access denied, throw.
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
            return false;
        throw Fail("check", path, status);
    });

    /// <summary>Creates the folder; an existing folder is left as it is.</summary>
    public Task CreateFolderAsync(string path) => Run(() => CreateDirectoryCore(Full(path)));

    public Task<List<SmbItem>> ListAsync(string folder) => Run(() =>
    {
        var handle = Open(folder, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE);
        try
        {
            // STATUS_NO_MORE_FILES is accepted as an empty result; the "." and ".." entries are
            // dropped and each size is the end-of-file value.
            var status = Store.QueryDirectory(out var found, handle, "*", FileInformationClass.FileDirectoryInformation);
            if (status is not (NTStatus.STATUS_SUCCESS or NTStatus.STATUS_NO_MORE_FILES))
                throw Fail("list", folder, status);
            return found.OfType<FileDirectoryInformation>()
                .Where(f => f.FileName is not ("." or ".."))
                .Select(f => new SmbItem(f.FileName, (f.FileAttributes & FileAttributes.Directory) != 0, f.EndOfFile))
                .ToList();
        }
        finally { Store.CloseFile(handle); }
    });

    /// <summary>Deletes a file or an empty folder.</summary>
    public Task DeleteAsync(string path) => Run(() =>
    {
        // Deletion marks the open handle delete-pending; the server removes the item when the
        // handle is closed in finally.
        var handle = Open(path, AccessMask.DELETE, CreateDisposition.FILE_OPEN, 0);
        try
        {
            var status = Store.SetFileInformation(handle, new FileDispositionInformation { DeletePending = true });
            if (status != NTStatus.STATUS_SUCCESS) throw Fail("delete", path, status);
        }
        finally { Store.CloseFile(handle); }
    });

    /// <summary>Renames or moves a file, replacing an existing one at the target.</summary>
    public Task RenameAsync(string from, string to) => Run(() =>
    {
        var handle = Open(from, AccessMask.DELETE | AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, 0);
        try
        {
            // The target is a full path from the share root, and ReplaceIfExists makes the rename
            // overwrite, which the vault's write-then-rename updates depend on.
            var status = Store.SetFileInformation(handle, new FileRenameInformationType2 { FileName = Full(to), ReplaceIfExists = true });
            if (status != NTStatus.STATUS_SUCCESS) throw Fail("rename", from, status);
        }
        finally { Store.CloseFile(handle); }
    });

    public async Task<byte[]> ReadAllBytesAsync(string path)
    {
        // Reads the whole file into memory; VaultService uses it for vault.json and index.bin.
        await using var source = await OpenReadAsync(path);
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public async Task WriteAllBytesAsync(string path, byte[] data)
    {
        // Goes through CreateAsync, so an existing file is truncated first.
        await using var target = await CreateAsync(path);
        await target.WriteAsync(data);
    }

    /// <summary>Opens a file for sequential reading.</summary>
    public Task<Stream> OpenReadAsync(string path) => Run<Stream>(() =>
        new SmbFileStream(this, Open(path, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE), path, false));

    /// <summary>Creates (or overwrites) a file for sequential writing.</summary>
    public Task<Stream> CreateAsync(string path) => Run<Stream>(() =>
        new SmbFileStream(this, Open(path, AccessMask.GENERIC_WRITE | AccessMask.GENERIC_READ, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE), path, true));

    // ── Internals ───────────────────────────────────────────────────────────

    private ISMBFileStore Store => _store ?? throw new InvalidOperationException("Not connected to the NAS.");

    /// <summary>
    /// Runs blocking SMBLibrary calls on the thread pool under _gate, one at a time per storage.
    /// </summary>
    private Task Run(Action action) => Task.Run(() => { lock (_gate) action(); });

    private Task<T> Run<T>(Func<T> func) => Task.Run(() => { lock (_gate) return func(); });

    private IPAddress ResolveHost()
    {
        if (IPAddress.TryParse(_host, out var address)) return address;
        try
        {
            // IPv4 addresses sort first (false before true). An empty result makes First throw
            // InvalidOperationException, which becomes the same unreachable error as a failed DNS
            // lookup.
            return Dns.GetHostAddresses(_host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            throw new IOException($"NAS host '{_host}' is unreachable: the name cannot be resolved.", ex);
        }
    }

    private string Full(string path)
    {
        var rel = path.Replace('\\', '/').Trim('/');
        // Example: root vault/x and path data/abc give vault\x\data\abc; an empty path gives the
        // root itself, and an empty root leaves the path unchanged apart from separators.
        var full = _root.Length == 0 ? rel : rel.Length == 0 ? _root : _root + "/" + rel;
        return full.Replace('/', '\\');
    }

    private object Open(string path, AccessMask access, CreateDisposition disposition, CreateOptions options)
    {
        // Other openers may read, write or delete meanwhile; a failed open throws through Fail, so
        // not-found becomes FileNotFoundException.
        var status = Store.CreateFile(out var handle, out _, Full(path), access, FileAttributes.Normal,
            ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, disposition, options, null);
        if (status != NTStatus.STATUS_SUCCESS) throw Fail("open", path, status);
        return handle;
    }

    /// <summary>
    /// Takes a path relative to the share, not to the vault root.
    /// </summary>
    private void CreateDirectoryCore(string fullPath)
    {
        var status = Store.CreateFile(out var handle, out _, fullPath, AccessMask.GENERIC_READ, FileAttributes.Directory,
            ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE, null);
        if (status != NTStatus.STATUS_SUCCESS) throw Fail("create folder", fullPath, status);
        Store.CloseFile(handle);
    }

    private void DisconnectCore()
    {
        // Errors while tearing down are ignored and both fields are cleared anyway, so the object
        // can connect again later.
        try
        {
            _store?.Disconnect();
            if (_client?.IsConnected == true)
            {
                _client.Logoff();
                _client.Disconnect();
            }
        }
        catch (Exception) { /* the connection is being dropped anyway */ }
        _store = null;
        _client = null;
    }

    private static Exception Fail(string operation, string path, NTStatus status) =>
        status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND or NTStatus.STATUS_NO_SUCH_FILE
            ? new FileNotFoundException($"'{path}' was not found on the NAS.", path)
            : new IOException($"NAS {operation} of '{path}' failed ({status}).");

    /// <summary>A sequential stream over an open SMB file handle.</summary>
    private sealed class SmbFileStream(SmbStorage owner, object handle, string path, bool writable) : Stream
    {
        /// <summary>
        /// The stream cannot seek; _position is the file offset of the next read or write.
        /// </summary>
        private long _position;
        private bool _closed;

        public override bool CanRead => !writable;
        public override bool CanWrite => writable;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each read takes the storage's lock, so it never overlaps other calls on the same
            // client.
            lock (owner._gate)
            {
                var store = owner.Store;
                // A read asks for at most MaxReadSize bytes and may return fewer;
                // STATUS_END_OF_FILE is reported as 0, the end of the stream.
                var status = store.ReadFile(out var data, handle, _position, (int)Math.Min(count, store.MaxReadSize));
                if (status == NTStatus.STATUS_END_OF_FILE) return 0;
                if (status != NTStatus.STATUS_SUCCESS) throw Fail("read", path, status);
                Array.Copy(data, 0, buffer, offset, data.Length);
                _position += data.Length;
                return data.Length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (owner._gate)
            {
                var store = owner.Store;
                // Writes are split into pieces of at most MaxWriteSize and repeated until every
                // byte is written; a call that writes nothing throws instead of looping. Example:
                // 100 bytes with a limit of 64 take two calls, 64 then 36.
                while (count > 0)
                {
                    var piece = buffer.AsSpan(offset, (int)Math.Min(count, store.MaxWriteSize)).ToArray();
                    var status = store.WriteFile(out var written, handle, _position, piece);
                    if (status != NTStatus.STATUS_SUCCESS || written <= 0) throw Fail("write", path, status);
                    _position += written;
                    offset += written;
                    count -= written;
                }
            }
        }

        /// <summary>
        /// Each Write already goes to the server, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The handle is closed only once; after a disconnect _store is null and the close is
            // skipped.
            if (!_closed)
            {
                _closed = true;
                lock (owner._gate) owner._store?.CloseFile(handle);
            }
            base.Dispose(disposing);
        }
    }
}
