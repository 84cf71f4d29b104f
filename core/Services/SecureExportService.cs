using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Text;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;

namespace EvlaVio.Core.Services;

/// <summary>
/// Encrypted bundles (.avb) for sharing vault files: "AVB1", then per file a header (its name) and
/// its contents, then an empty header that ends the bundle; each part is AES-GCM in chunks under a
/// one-time random key, bound to its place in the bundle.
/// </summary>
public sealed class SecureExportService(VaultService vault)
{
    private static readonly byte[] Magic = "AVB1"u8.ToArray();

    /// <summary>Writes the files (the vault must be unlocked) into a new bundle; returns its key as 64 hex characters.</summary>
    public async Task<string> ExportAsync(IReadOnlyList<VaultEntry> files, string bundlePath, IProgress<(int Pct, string File)>? progress, CancellationToken ct)
    {
        var key = RandomNumberGenerator.GetBytes(Cipher.KeySize);
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        try
        {
            await using (var bundle = File.Create(bundlePath))
            {
                await bundle.WriteAsync(Magic, ct);
                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    progress?.Report(((int)(done * 100 / total), file.Name));
                    await WriteHeaderAsync(bundle, key, i, file.Name, ct);
                    var pipe = new Pipe();
                    var reading = ReadIntoAsync(file, pipe.Writer, ct);
                    try
                    {
                        await ChunkedCipher.EncryptAsync(pipe.Reader.AsStream(), bundle, key, $"bundle/{i}/data",
                            n => progress?.Report(((int)((done += n) * 100 / total), file.Name)), ct);
                    }
                    finally { await pipe.Reader.CompleteAsync(); }
                    await reading;
                }
                await WriteHeaderAsync(bundle, key, files.Count, "", ct);
            }
            progress?.Report((100, ""));
            return Convert.ToHexString(key).ToLowerInvariant();
        }
        catch
        {
            File.Delete(bundlePath);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Extracts a bundle into destDir (no vault needed). A wrong key throws
    /// AuthenticationTagMismatchException, a damaged or truncated bundle CryptographicException.
    /// </summary>
    public async Task ImportBundleAsync(string bundlePath, string hexKey, string destDir, IProgress<(int Pct, string File)> progress, CancellationToken ct)
    {
        var key = Convert.FromHexString(hexKey);
        try
        {
            await using var bundle = File.OpenRead(bundlePath);
            var magic = new byte[Magic.Length];
            if (await bundle.ReadAtLeastAsync(magic, magic.Length, false, ct) < magic.Length || !magic.SequenceEqual(Magic))
                throw new CryptographicException("This is not an encrypted bundle.");
            Directory.CreateDirectory(destDir);
            int Percent() => (int)(bundle.Position * 100 / bundle.Length);
            for (int i = 0; ; i++)
            {
                using var header = new MemoryStream();
                await ChunkedCipher.DecryptAsync(bundle, header, key, $"bundle/{i}/head", null, ct);
                var name = Path.GetFileName(Encoding.UTF8.GetString(header.ToArray()));
                if (name.Length == 0) break;
                progress.Report((Percent(), name));
                var path = Path.Combine(destDir, name);
                try
                {
                    await using var output = File.Create(path);
                    await ChunkedCipher.DecryptAsync(bundle, output, key, $"bundle/{i}/data", _ => progress.Report((Percent(), name)), ct);
                }
                catch
                {
                    File.Delete(path);
                    throw;
                }
            }
            progress.Report((100, ""));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static Task WriteHeaderAsync(Stream bundle, byte[] key, int index, string name, CancellationToken ct) =>
        ChunkedCipher.EncryptAsync(new MemoryStream(Encoding.UTF8.GetBytes(name)), bundle, key, $"bundle/{index}/head", null, ct);

    /// <summary>Decrypts the vault file into the pipe, which the bundle writer reads from.</summary>
    private async Task ReadIntoAsync(VaultEntry file, PipeWriter writer, CancellationToken ct)
    {
        try
        {
            await vault.ReadPayloadAsync(file, writer.AsStream(), null, ct);
            await writer.CompleteAsync();
        }
        catch (Exception ex)
        {
            await writer.CompleteAsync(ex);
            throw;
        }
    }
}
