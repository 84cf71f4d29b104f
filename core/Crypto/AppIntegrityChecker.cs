/*
 * Runs two known-answer tests on a worker thread, stores the result in the static IsCorrupted flag
 * that Cipher checks before every operation, and sends one audit event. The AES test encrypts a
 * fixed plaintext with a fixed key and nonce and compares the ciphertext and tag with the expected
 * bytes. It also decrypts the result to check the round trip. The PBKDF2 test derives 64 bytes
 * with one iteration. IsCorrupted starts false, so Cipher keeps working until VerifyAsync has
 * finished.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// Known-answer self-tests of the ciphers the vault uses: AES-256-GCM (test case 15 of the GCM
/// specification) and PBKDF2-HMAC-SHA256 (RFC 7914, section 11). While a test has failed, every
/// encryption and decryption throws.
/// </summary>
public sealed class AppIntegrityChecker(Action<AuditEvent, string> auditLog)
{
    public static bool IsCorrupted { get; private set; }

    public Task VerifyAsync() => Task.Run(() =>
    {
        string? failure;
        try
        {
            // The tests run in order and stop at the first failure, so a failing AES test leaves
            // PBKDF2 unchecked and only one message is reported.
            failure = !AesGcmAnswers() ? "AES-256-GCM known-answer test failed."
                    : !Pbkdf2Answers() ? "PBKDF2-SHA256 known-answer test failed."
                    : null;
        }
        catch (Exception ex)
        {
            // Any exception counts as a failure, such as AesGcm being unsupported on the platform,
            // so encryption stays disabled.
            failure = "Cipher self-test could not run: " + ex.Message;
        }
        // Set on every run, so a later run that passes clears an earlier failure.
        IsCorrupted = failure is not null;
        auditLog(IsCorrupted ? AuditEvent.SelfTestFailed : AuditEvent.SelfTestPassed, failure ?? "Cipher self-tests passed.");
    });

    private static bool AesGcmAnswers()
    {
        var key = Convert.FromHexString("feffe9928665731c6d6a8f9467308308feffe9928665731c6d6a8f9467308308");
        var nonce = Convert.FromHexString("cafebabefacedbaddecaf888");
        var plain = Convert.FromHexString(
            "d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a72" +
            "1c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b391aafd255");
        var expected = Convert.FromHexString(
            "522dc1f099567d07f47f37a32a84427d643a8cdcbfe5c0c97598a2bd2555d1aa" +
            "8cb08e48590dbb3da7b08b1056828838c5f61e6393ba7a0abcc9f662898015ad" +
            "b094dac5d93471bdec1a502270e3cc6c");
        var cipher = new byte[plain.Length];
        var tag = new byte[Cipher.TagSize];
        using var aes = new AesGcm(key, Cipher.TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        var back = new byte[plain.Length];
        aes.Decrypt(nonce, cipher, tag, back);
        // The expected bytes hold the ciphertext followed by the 16-byte tag, so both are compared
        // as one sequence.
        return cipher.Concat(tag).SequenceEqual(expected) && back.SequenceEqual(plain);
    }

    private static bool Pbkdf2Answers()
    {
        var expected = Convert.FromHexString(
            "55ac046e56e3089fec1691c22544b605f94185216dde0465e68b9d57c20dacbc" +
            "49ca9cccf179b645991664b39d77ef317c71b845b1e30bd509112041d3a19783");
        var derived = Rfc2898DeriveBytes.Pbkdf2("passwd"u8, "salt"u8, 1, HashAlgorithmName.SHA256, 64);
        return derived.SequenceEqual(expected);
    }
}
