using System.Security.Cryptography;
using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// Recovery files (.avr): "AVR1", a salt, and the master password sealed under a key derived
/// (PBKDF2-SHA256) from a random recovery code that the user keeps apart from the file.
/// </summary>
public static class VaultPasswordRecovery
{
    private static readonly byte[] Magic = "AVR1"u8.ToArray();
    // No 0/O or 1/I, so the code can be read back and typed without confusion.
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>A new code like "ABCDE-FGHJK-LMNPQ-RSTUV" (100 random bits) and the file that it opens.</summary>
    public static (string Code, byte[] File) GenerateRecoveryFile(byte[] password)
    {
        var code = string.Join('-', RandomNumberGenerator.GetItems<char>(CodeAlphabet, 20).Chunk(5).Select(g => new string(g)));
        var salt = RandomNumberGenerator.GetBytes(Cipher.SaltSize);
        var key = Cipher.DeriveKey(Normalize(code), salt);
        try { return (code, [.. Magic, .. salt, .. Cipher.Seal(key, password, Magic)]); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The password in the file; case, spaces and hyphens in the code do not matter. A wrong code or an altered file throws CryptographicException.</summary>
    public static byte[] RecoverPassword(byte[] file, string code)
    {
        int header = Magic.Length + Cipher.SaltSize;
        if (file.Length < header + Cipher.Overhead || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("This is not a recovery file.");
        var key = Cipher.DeriveKey(Normalize(code), file.AsSpan(Magic.Length, Cipher.SaltSize));
        try { return Cipher.Open(key, file.AsSpan(header), Magic); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] Normalize(string code) =>
        Encoding.UTF8.GetBytes(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
