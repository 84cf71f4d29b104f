using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// The vault's ciphers: AES-256-GCM (random 96-bit nonce, 128-bit tag; sealed data is nonce | tag |
/// ciphertext) and PBKDF2-SHA256 key derivation. Refuses to work while the self-test has failed.
/// </summary>
internal static class Cipher
{
    public const int KeySize = 32, SaltSize = 16, NonceSize = 12, TagSize = 16, Overhead = NonceSize + TagSize;
    public const int Iterations = 200_000;

    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        EnsureIntact();
        var output = new byte[Overhead + plaintext.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), plaintext, output.AsSpan(Overhead), output.AsSpan(NonceSize, TagSize), associatedData);
        return output;
    }

    /// <summary>Throws AuthenticationTagMismatchException for a wrong key or altered data.</summary>
    public static byte[] Open(byte[] key, ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> associatedData = default)
    {
        EnsureIntact();
        if (sealedData.Length < Overhead) throw new CryptographicException("The encrypted data is truncated.");
        var output = new byte[sealedData.Length - Overhead];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(sealedData[..NonceSize], sealedData[Overhead..], sealedData.Slice(NonceSize, TagSize), output, associatedData);
        return output;
    }

    public static byte[] DeriveKey(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations = Iterations)
    {
        EnsureIntact();
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    private static void EnsureIntact()
    {
        if (AppIntegrityChecker.IsCorrupted)
            throw new InvalidOperationException("Encryption is disabled: the application failed its integrity self-test.");
    }
}

/// <summary>
/// Streams data through AES-GCM in chunks of at most <see cref="ChunkSize"/> bytes, so a large file
/// never sits whole in memory. Each chunk is [final flag][sealed length][sealed chunk], and its
/// associated data binds the context, the chunk's index and the final flag, so chunks cannot be
/// reordered, moved to another context or cut off.
/// </summary>
internal static class ChunkedCipher
{
    public const int ChunkSize = 1024 * 1024;

    public static async Task EncryptAsync(Stream source, Stream target, byte[] key, string context, Action<long>? onBytes, CancellationToken ct)
    {
        var buffer = new byte[ChunkSize];
        var header = new byte[5];
        for (long index = 0; ; index++)
        {
            ct.ThrowIfCancellationRequested();
            int read = await source.ReadAtLeastAsync(buffer, ChunkSize, throwOnEndOfStream: false, ct);
            bool final = read < ChunkSize;
            var sealedChunk = Cipher.Seal(key, buffer.AsSpan(0, read), AssociatedData(context, index, final));
            header[0] = final ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), sealedChunk.Length);
            await target.WriteAsync(header, ct);
            await target.WriteAsync(sealedChunk, ct);
            if (read > 0) onBytes?.Invoke(read);
            if (final) return;
        }
    }

    /// <summary>Throws CryptographicException for damaged or truncated data, AuthenticationTagMismatchException for a wrong key.</summary>
    public static async Task DecryptAsync(Stream source, Stream target, byte[] key, string context, Action<long>? onBytes, CancellationToken ct)
    {
        var header = new byte[5];
        for (long index = 0; ; index++)
        {
            ct.ThrowIfCancellationRequested();
            await ReadExactlyAsync(source, header, ct);
            bool final = header[0] == 1;
            int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
            if (header[0] > 1 || length < Cipher.Overhead || length > ChunkSize + Cipher.Overhead)
                throw new CryptographicException("The encrypted data is damaged.");
            var sealedChunk = new byte[length];
            await ReadExactlyAsync(source, sealedChunk, ct);
            var plain = Cipher.Open(key, sealedChunk, AssociatedData(context, index, final));
            await target.WriteAsync(plain, ct);
            if (plain.Length > 0) onBytes?.Invoke(plain.Length);
            if (final) return;
        }
    }

    private static async Task ReadExactlyAsync(Stream source, byte[] buffer, CancellationToken ct)
    {
        try { await source.ReadExactlyAsync(buffer, ct); }
        catch (EndOfStreamException) { throw new CryptographicException("The encrypted data is truncated."); }
    }

    private static byte[] AssociatedData(string context, long index, bool final) =>
        Encoding.UTF8.GetBytes($"{context}\0{index}{(final ? "\0end" : "")}");
}
