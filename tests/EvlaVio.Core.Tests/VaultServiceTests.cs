/*
 * Tests VaultService end to end on a fresh vault from TestVault. Results are checked through the
 * service and through Raw, the direct view of the vault root, where each file's payload sits in
 * data/ under its entry Id. The tests cover creating and reopening a vault, lockout after wrong
 * passwords, chunked transfers with progress, locking mid-upload, folder trees that partly fail,
 * naming rules, stars and recents, and integrity checks. They also cover leftover partial uploads,
 * a password change, a corrupt config, auto-lock and saved settings.
 */
using System.Security.Cryptography;
using System.Text;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

public class VaultServiceTests
{
    [Fact]
    public async Task CreateConnectUnlockAndList()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        Assert.True(test.Vault.VaultExists);
        Assert.True(test.Vault.IsConnected);
        Assert.False(test.Vault.IsUnlocked);
        // A second CreateVaultAsync on a folder that already holds a vault throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.CreateVaultAsync(TestVault.Password));

        // Raised on the context the service was created on, so it may come after the call returns.
        var unlocked = new TaskCompletionSource();
        test.Vault.VaultUnlocked += (_, _) => unlocked.TrySetResult();
        Assert.True(await test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        await unlocked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Here null lists the root; the same listing appears below under "/".
        Assert.Empty(test.Vault.ListFolder(null));

        await test.UploadAsync("a.txt", "hello"u8.ToArray());
        test.Vault.LockVault();
        // Listing needs the vault unlocked; after LockVault it throws.
        Assert.Throws<InvalidOperationException>(() => test.Vault.ListFolder(null));

        // A second service on the same NAS folder finds the vault and its index.
        await using var other = new VaultService(new DiagnosticLogger(test.DataFolder), test.DataFolder);
        await other.ConnectAsync(test.Connection);
        Assert.True(other.VaultExists);
        // Unlocking on the second service reads the index the first one wrote, so the uploaded
        // file is listed.
        Assert.True(await other.UnlockWithPasswordAsync(TestVault.Password));
        Assert.Equal("a.txt", Assert.Single(other.ListFolder("/")).Name);
    }

    [Fact]
    public async Task FiveWrongPasswordsLockUnlockingOut()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        var wrong = "wrong"u8.ToArray();
        Assert.False(await test.Vault.VerifyPasswordAsync(wrong));
        Assert.True(await test.Vault.VerifyPasswordAsync(TestVault.Password));
        // Five failed unlock attempts in a row set off the lockout.
        for (int i = 0; i < 5; i++)
            Assert.False(await test.Vault.UnlockWithPasswordAsync(wrong));

        Assert.True(test.Vault.IsUnlockLockedOut);
        // The remaining lockout is between 25 and 30 seconds, and even the right password is
        // refused with a message starting "Too many".
        Assert.InRange(test.Vault.LockoutRemaining.TotalSeconds, 25, 30);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.StartsWith("Too many", ex.Message);
        Assert.False(test.Vault.IsUnlocked);
    }

    [Fact]
    public async Task LargeFileRoundTripsInChunksWithProgress()
    {
        await using var test = await TestVault.CreateAsync();
        // Two full chunks plus a third chunk of 12,345 bytes.
        var content = RandomNumberGenerator.GetBytes(ChunkedCipher.ChunkSize * 2 + 12345);
        var source = Path.Combine(Temp.NewFolder(), "big.bin");
        await File.WriteAllBytesAsync(source, content);

        long up = 0;
        var percents = new List<double>();
        test.Vault.TransferProgressChanged += (_, p) => percents.Add(p.Percentage);
        // The byte counts reported through SyncProgress must add up to the plaintext length, and
        // the transfer event must end at 100 percent.
        await test.Vault.UploadFileAsync(source, "/", CancellationToken.None, new SyncProgress<long>(n => up += n));
        Assert.Equal(content.Length, up);
        Assert.Equal(100, percents[^1]);

        var entry = Assert.Single(test.Vault.ListFolder(null));
        Assert.Equal(content.Length, entry.Size);
        // The raw payload in data/ is named by the entry Id and is larger than the plaintext.
        var payload = (await test.Raw.ListAsync("data")).Single(i => i.Name == entry.Id);
        Assert.True(payload.Size > content.Length, "the payload holds the encrypted chunks");

        var target = Path.Combine(Temp.NewFolder(), "back.bin");
        long down = 0;
        await test.Vault.DownloadFileAsync(entry.Id, target, CancellationToken.None, new SyncProgress<long>(n => down += n));
        Assert.Equal(content, await File.ReadAllBytesAsync(target));
        Assert.Equal(content.Length, down);

        // Uploading a file of the same name replaces the old one and its payload.
        await File.WriteAllBytesAsync(source, "small"u8.ToArray());
        // A null folder targets the root; data/ then holds a single payload, so the old one was
        // removed.
        await test.Vault.UploadFileAsync(source, null, CancellationToken.None);
        var replaced = Assert.Single(test.Vault.ListFolder(null));
        Assert.Equal("small"u8.ToArray(), await test.DownloadAsync(replaced));
        Assert.Single(await test.Raw.ListAsync("data"));
    }

    [Fact]
    public async Task LockDuringAnUploadEndsItAsCancelled()
    {
        await using var test = await TestVault.CreateAsync();
        var kept = await test.UploadAsync("kept.txt", "intact"u8.ToArray());
        var source = Path.Combine(Temp.NewFolder(), "big.bin");
        await File.WriteAllBytesAsync(source, RandomNumberGenerator.GetBytes(ChunkedCipher.ChunkSize * 3));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            test.Vault.UploadFileAsync(source, "/", CancellationToken.None, new SyncProgress<long>(_ => test.Vault.LockVault())));
        // Only the earlier file's payload remains, so the cancelled upload leaves nothing in
        // data/, and after a fresh unlock the index still verifies clean.
        Assert.Equal([kept.Id], (await test.Raw.ListAsync("data")).Select(i => i.Name));

        Assert.True(await test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.Equal("kept.txt", Assert.Single(test.Vault.ListFolder(null)).Name);
        Assert.True((await test.Vault.VerifyCryptographicIntegrityAsync(new SyncProgress<int>(_ => { }))).IsClean);
    }

    [Fact]
    public async Task FolderTransfersKeepTheTreeAndGoOnPastAFailure()
    {
        await using var test = await TestVault.CreateAsync();
        var local = Path.Combine(Temp.NewFolder(), "photos");
        Directory.CreateDirectory(Path.Combine(local, "2024", "summer"));
        Directory.CreateDirectory(Path.Combine(local, "empty"));
        await File.WriteAllTextAsync(Path.Combine(local, "a.txt"), "A");
        await File.WriteAllTextAsync(Path.Combine(local, "2024", "b.txt"), "B");
        await File.WriteAllTextAsync(Path.Combine(local, "2024", "summer", "c.txt"), "C");
        await File.WriteAllTextAsync(Path.Combine(local, "locked.txt"), "L");

        var up = new BulkTransferProgress();
        // Holding locked.txt open with FileShare.None makes it unreadable during the upload. It
        // must show up as the one failure while the other three files still go through.
        using (new FileStream(Path.Combine(local, "locked.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await test.Vault.UploadFolderAsync(local + Path.DirectorySeparatorChar, "/", up, CancellationToken.None);
        Assert.Equal(3, up.FilesCompleted);
        Assert.Equal("locked.txt", Assert.Single(up.Failures).FileName);

        // The empty local folder is created in the vault too.
        Assert.Equal(["2024", "a.txt", "empty"], test.Vault.ListFolder("/photos").Select(e => e.Name).Order());
        Assert.Equal("c.txt", Assert.Single(test.Vault.ListFolder("/photos/2024/summer")).Name);

        // One payload goes missing behind the vault's back: the download reports it and goes on.
        var b = test.Vault.ListFolder("/photos/2024").Single(e => e.Name == "b.txt");
        await test.Raw.DeleteAsync("data/" + b.Id);
        var dest = Path.Combine(Temp.NewFolder(), "restore");
        var down = new BulkTransferProgress();
        await test.Vault.DownloadFolderAsync("/photos", dest, down, CancellationToken.None);
        // Two of the three files come back. The failure is named by its path relative to the
        // downloaded folder, no file is written for it, and the empty folder is still recreated.
        Assert.Equal(2, down.FilesCompleted);
        Assert.Equal("2024/b.txt", Assert.Single(down.Failures).FileName);
        Assert.Equal("C", await File.ReadAllTextAsync(Path.Combine(dest, "2024", "summer", "c.txt")));
        Assert.True(Directory.Exists(Path.Combine(dest, "empty")));
        Assert.False(File.Exists(Path.Combine(dest, "2024", "b.txt")));
    }

    [Fact]
    public async Task FoldersRenameDeleteAndNameClashes()
    {
        await using var test = await TestVault.CreateAsync();
        var docs = await test.Vault.CreateFolderAsync("Docs", "/");
        await test.Vault.CreateFolderAsync("Inner", "/Docs");
        var file = await test.UploadAsync("note.txt", "n"u8.ToArray(), "/Docs/Inner");
        await test.UploadAsync("keep.txt", "k"u8.ToArray());

        // Name clashes ignore case: "docs" clashes with Docs, and renaming Docs to KEEP.txt
        // clashes with keep.txt in the same folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.CreateFolderAsync("docs", null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.RenameEntryAsync(docs.Id, "KEEP.txt"));
        // A name with a slash gives ArgumentException, and a missing parent folder gives
        // DirectoryNotFoundException.
        await Assert.ThrowsAsync<ArgumentException>(() => test.Vault.CreateFolderAsync("a/b", null));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => test.Vault.CreateFolderAsync("x", "/Nope"));

        await test.Vault.RenameEntryAsync(docs.Id, "Papers");
        // Renaming a folder moves its subtree to the new path, while entries keep their Ids.
        Assert.Equal("note.txt", Assert.Single(test.Vault.ListFolder("/Papers/Inner")).Name);
        Assert.Equal(file.Id, test.Vault.GetEntry(file.Id)!.Id);

        // Deleting a folder removes its descendants from the index and their payloads from data/,
        // leaving only keep.txt's payload.
        await test.Vault.DeleteFolderAsync(docs.Id);
        Assert.Equal("keep.txt", Assert.Single(test.Vault.ListFolder(null)).Name);
        Assert.Null(test.Vault.GetEntry(file.Id));
        Assert.Single(await test.Raw.ListAsync("data"));
    }

    [Fact]
    public async Task StarredAndRecent()
    {
        await using var test = await TestVault.CreateAsync();
        var first = await test.UploadAsync("first.txt", "1"u8.ToArray());
        await test.UploadAsync("second.txt", "2"u8.ToArray());

        // ToggleStarAsync returns the new state: true when the star is added, false when it is
        // removed.
        Assert.True(await test.Vault.ToggleStarAsync(first.Id));
        Assert.Equal(first.Id, Assert.Single(test.Vault.ListStarred()).Id);
        // Recent lists newest first, so the last upload leads.
        Assert.Equal("second.txt", test.Vault.ListRecent(50)[0].Name);

        await test.DownloadAsync(first);
        // Downloading first.txt moves it to the top of the recent list, and the argument caps how
        // many entries come back.
        Assert.Equal(["first.txt", "second.txt"], test.Vault.ListRecent(50).Select(e => e.Name));
        Assert.Single(test.Vault.ListRecent(1));

        Assert.False(await test.Vault.ToggleStarAsync(first.Id));
        Assert.Empty(test.Vault.ListStarred());
    }

    [Fact]
    public async Task PasteSequenceCopiesAndMoves()
    {
        await using var test = await TestVault.CreateAsync();
        var original = await test.UploadAsync("report.txt", "data"u8.ToArray());
        await test.Vault.CreateFolderAsync("Archive", "/");

        // Cut and paste, as the browser does it: download, upload in the target folder, delete the source.
        var temp = Path.Combine(Temp.NewFolder(), "report.txt");
        await test.Vault.DownloadFileAsync(original.Id, temp, CancellationToken.None);
        await test.Vault.UploadFileAsync(temp, "/Archive", CancellationToken.None);
        // The source is deleted last, so the data survives if the download or upload throws.
        await test.Vault.DeleteFileAsync(original.Id);

        Assert.Equal("Archive", Assert.Single(test.Vault.ListFolder("/")).Name);
        var moved = Assert.Single(test.Vault.ListFolder("/Archive"));
        Assert.Equal("data"u8.ToArray(), await test.DownloadAsync(moved));
    }

    [Fact]
    public async Task IntegrityFindsMissingUnknownAndCorruptedPayloads()
    {
        await using var test = await TestVault.CreateAsync();
        var gone = await test.UploadAsync("gone.txt", "g"u8.ToArray());
        var damaged = await test.UploadAsync("damaged.txt", "d"u8.ToArray());
        await test.UploadAsync("fine.txt", "f"u8.ToArray());
        Assert.True((await test.Vault.VerifyDataIntegrityAsync()).IsClean);

        await test.Raw.DeleteAsync("data/" + gone.Id);
        await test.Raw.WriteAllBytesAsync("data/stray", [1, 2, 3]);
        var payload = await test.Raw.ReadAllBytesAsync("data/" + damaged.Id);
        payload[^1] ^= 0x01;
        await test.Raw.WriteAllBytesAsync("data/" + damaged.Id, payload);

        // The quick check compares the index with the names in data/. A missing payload is
        // reported by file name and an extra one by its path. The damaged payload goes unnoticed
        // because its name is still there.
        var data = await test.Vault.VerifyDataIntegrityAsync();
        Assert.Equal(["gone.txt"], data.MissingOnNas);
        Assert.Equal(["data/stray"], data.UnknownOnNas);
        Assert.Empty(data.CorruptedFiles);

        var percents = new List<int>();
        // The cryptographic check catches the flipped last byte, and its progress ends at 100.
        var full = await test.Vault.VerifyCryptographicIntegrityAsync(new SyncProgress<int>(percents.Add));
        Assert.Equal(["damaged.txt"], full.CorruptedFiles);
        Assert.Equal(100, percents[^1]);

        // Pruning removes the one index entry whose payload is missing and returns that count.
        Assert.Equal(1, await test.Vault.PruneMissingEntriesAsync());
        Assert.Null(test.Vault.GetEntry(gone.Id));
        Assert.Empty((await test.Vault.VerifyDataIntegrityAsync()).MissingOnNas);
    }

    [Fact]
    public async Task LeftoverPartialUploadIsRemovedOnTheNextConnect()
    {
        await using var test = await TestVault.CreateAsync();
        await test.UploadAsync("done.txt", "ok"u8.ToArray());
        // A payload name ending in .partial, as an interrupted upload would leave it.
        await test.Raw.WriteAllBytesAsync("data/0123456789abcdef.partial", [9, 9]);

        int? reported = null;
        test.Vault.IncompleteSessionDetected += (_, count) => reported = count;
        // Connecting again reports one incomplete session through the event and deletes the
        // .partial file, leaving only done.txt's payload.
        await test.Vault.ConnectAsync(test.Connection);
        Assert.Equal(1, reported);
        Assert.DoesNotContain(await test.Raw.ListAsync("data"), i => i.Name.EndsWith(".partial"));
        Assert.Single(await test.Raw.ListAsync("data"));
    }

    [Fact]
    public async Task ChangeMasterPasswordRewrapsAndLocks()
    {
        await using var test = await TestVault.CreateAsync();
        var file = await test.UploadAsync("kept.txt", "still here"u8.ToArray());
        var newPassword = "new password"u8.ToArray();

        // A wrong current password is refused. After a real change, the vault is locked, only the
        // new password unlocks it, and the old file still downloads.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Vault.ChangeMasterPasswordAsync("nope"u8.ToArray(), newPassword));
        await test.Vault.ChangeMasterPasswordAsync(TestVault.Password, newPassword);
        Assert.False(test.Vault.IsUnlocked);
        Assert.False(await test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        Assert.True(await test.Vault.UnlockWithPasswordAsync(newPassword));
        Assert.Equal("still here"u8.ToArray(), await test.DownloadAsync(test.Vault.GetEntry(file.Id)!));
    }

    [Fact]
    public async Task GarbledConfigIsReportedAsCorrupt()
    {
        await using var test = await TestVault.CreateAsync(unlock: false);
        // Both malformed JSON and JSON holding only a Version are reported as
        // VaultConfigCorruptException.
        await test.Raw.WriteAllBytesAsync("vault.json", Encoding.UTF8.GetBytes("{ not json"));
        await Assert.ThrowsAsync<VaultConfigCorruptException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
        await test.Raw.WriteAllBytesAsync("vault.json", Encoding.UTF8.GetBytes("{\"Version\":1}"));
        await Assert.ThrowsAsync<VaultConfigCorruptException>(() => test.Vault.UnlockWithPasswordAsync(TestVault.Password));
    }

    [Fact]
    public async Task AutoLockAfterIdleMinutes()
    {
        await using var test = await TestVault.CreateAsync();
        // An AutoLockMinutes of 0 turns auto-lock off, even an hour later.
        test.Vault.Settings.AutoLockMinutes = 0;
        test.Vault.AutoLockIfIdle(DateTime.UtcNow.AddHours(1));
        Assert.True(test.Vault.IsUnlocked);

        test.Vault.Settings.AutoLockMinutes = 5;
        // The argument stands for now: with a 5-minute limit, 4 idle minutes keep the vault
        // unlocked and 6 lock it.
        test.Vault.AutoLockIfIdle(DateTime.UtcNow.AddMinutes(4));
        Assert.True(test.Vault.IsUnlocked);
        test.Vault.AutoLockIfIdle(DateTime.UtcNow.AddMinutes(6));
        Assert.False(test.Vault.IsUnlocked);
    }

    [Fact]
    public async Task SettingsAndAuditLogLiveInTheDataFolder()
    {
        var folder = Temp.NewFolder();
        var vault = new VaultService(new DiagnosticLogger(folder), folder);
        await vault.InitializeAsync();
        // A new data folder starts with the default AutoLockMinutes of 15.
        Assert.Equal(15, vault.Settings.AutoLockMinutes);
        vault.Settings.Connections.Add(new NasConnectionConfig { Host = "nas", EncryptedPassword = [1, 2] });
        vault.Settings.DisguiseProfile = DisguiseProfile.BackupAgent;
        await vault.SaveSettingsAsync();
        vault.AuditLog(AuditEvent.VaultVerified, "checked");

        // A second service on the same folder reads the saved settings back, and audit.log holds
        // the entry in the form [Event] detail.
        var again = new VaultService(new DiagnosticLogger(folder), folder);
        await again.InitializeAsync();
        Assert.Equal(DisguiseProfile.BackupAgent, again.Settings.DisguiseProfile);
        Assert.Equal(new byte[] { 1, 2 }, Assert.Single(again.Settings.Connections).EncryptedPassword);
        Assert.Contains("[VaultVerified] checked", File.ReadAllText(Path.Combine(folder, "audit.log")));
    }
}
