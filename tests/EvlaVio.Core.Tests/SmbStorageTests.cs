/*
 * Runs SmbStorage against the Samba server named by the Nas helper. The password share gets a full
 * round trip of create, write, list, read, rename and delete. The guest share is reached with
 * empty credentials. A wrong password and an unknown share must fail with distinct exceptions.
 */
using System.Text;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

public class SmbStorageTests
{
    [Fact]
    public async Task RoundTripOnThePasswordShare()
    {
        // A new root below root/ for each run, so its listings start empty.
        using var nas = new SmbStorage(Nas.Host, Nas.Share, "root/" + Nas.NewRoot(), Nas.User, Nas.Password, "WORKGROUP", 445);
        await nas.ConnectAsync();
        // The empty path addresses the root itself, which exists right after connecting.
        Assert.True(await nas.ExistsAsync(""));

        await nas.CreateFolderAsync("docs");
        var data = Encoding.UTF8.GetBytes(new string('x', 200_000));
        await nas.WriteAllBytesAsync("docs/a.txt", data);
        var listed = Assert.Single(await nas.ListAsync("docs"));
        Assert.Equal(new SmbItem("a.txt", false, data.Length), listed);
        Assert.Equal(data, await nas.ReadAllBytesAsync("docs/a.txt"));

        await nas.RenameAsync("docs/a.txt", "docs/b.txt");
        Assert.False(await nas.ExistsAsync("docs/a.txt"));
        Assert.Equal(data, await nas.ReadAllBytesAsync("docs/b.txt"));

        await nas.DeleteAsync("docs/b.txt");
        // The folder is deleted only after the file in it, which leaves the root empty.
        await nas.DeleteAsync("docs");
        Assert.Empty(await nas.ListAsync(""));
        await Assert.ThrowsAsync<FileNotFoundException>(() => nas.ReadAllBytesAsync("docs/b.txt"));
        await nas.DisconnectAsync();
    }

    [Fact]
    public async Task GuestLoginWithEmptyCredentials()
    {
        using var nas = Nas.Guest(Nas.NewRoot());
        await nas.ConnectAsync();
        await nas.WriteAllBytesAsync("g.bin", [1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, await nas.ReadAllBytesAsync("g.bin"));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAsALoginFailure()
    {
        using var nas = new SmbStorage(Nas.Host, Nas.Share, "x", Nas.User, "wrong", "WORKGROUP", 445);
        // A refused login surfaces as UnauthorizedAccessException with "login failed", and an
        // unknown share as IOException with "not found".
        var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(nas.ConnectAsync);
        Assert.Contains("login failed", ex.Message);
    }

    [Fact]
    public async Task UnknownShareIsRefused()
    {
        using var nas = new SmbStorage(Nas.Host, "nosuchshare", "x", Nas.User, Nas.Password, "WORKGROUP", 445);
        var ex = await Assert.ThrowsAsync<IOException>(nas.ConnectAsync);
        Assert.Contains("not found", ex.Message);
    }
}
