/*
 * Seals a 32-byte master key under a password and opens it again. Protect derives an AES-256-GCM
 * key from the password with PBKDF2-SHA256 over a fresh random salt, encrypts the master key under
 * a random nonce, and writes every field into one fixed-size buffer. Unprotect first checks the
 * buffer with IsEnvelope, then reads the fields back at the same offsets and decrypts. Both
 * methods walk the fields with a running offset in the same order, so any change to field order or
 * sizes must be made in both.
 */
using System.Security.Cryptography;
using System.Text;

namespace DravonixVhd.Shared.Crypto;

/// <summary>
/// Master-key file protected with passphrase (AES-256-GCM).
/// Layout: DRAVONIX (8) + version(1) + salt(16) + nonce(12) + tag(16) + ciphertext(32)
/// </summary>
public static class MasterKeyEnvelope
{
    private static ReadOnlySpan<byte> Magic => "DRAVONIX"u8;
    public const byte FormatVersion = 2;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int MasterKeySize = 32;

    public const int Pbkdf2Iterations = 310_000;

    /// <summary>
    /// 8 + 1 + 16 + 12 + 16 + 32 = 85 bytes; IsEnvelope rejects a blob of any other length.
    /// </summary>
    public static int EnvelopeByteLength => Magic.Length + 1 + SaltSize + NonceSize + TagSize + MasterKeySize;

    public static bool IsEnvelope(ReadOnlySpan<byte> blob)
    {
        if (blob.Length != EnvelopeByteLength)
            return false;
        if (!blob.StartsWith(Magic))
            return false;
        // The byte right after the magic is the version; a blob of the right length and magic but
        // a version other than 2 is not accepted.
        return blob[Magic.Length] == FormatVersion;
    }

    /// <summary>Seals the 32-byte master key with the password (PBKDF2-SHA256 → AES-256-GCM), in the layout <see cref="Unprotect"/> reads.</summary>
    public static byte[] Protect(ReadOnlySpan<byte> masterKey32, string password)
    {
        if (masterKey32.Length != MasterKeySize)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));
        ArgumentNullException.ThrowIfNull(password);

        var envelope = new byte[EnvelopeByteLength];
        Magic.CopyTo(envelope);
        envelope[Magic.Length] = FormatVersion;
        // Running offset: the salt starts at 9, the nonce at 25, the tag at 37 and the ciphertext
        // at 53, running to the last byte (84).
        var p = Magic.Length + 1;
        var salt = envelope.AsSpan(p, SaltSize);
        RandomNumberGenerator.Fill(salt);
        p += SaltSize;
        var nonce = envelope.AsSpan(p, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        p += NonceSize;
        // The tag span is left empty here because Encrypt fills it in place, so the tag lands in
        // the envelope without a copy.
        var tag = envelope.AsSpan(p, TagSize);
        p += TagSize;

        var pass = Encoding.UTF8.GetBytes(password);
        Span<byte> derived = stackalloc byte[MasterKeySize];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(pass, salt, derived, Pbkdf2Iterations, HashAlgorithmName.SHA256);
            using var aesGcm = new AesGcm(derived, TagSize);
            // GCM ciphertext has the same length as the plaintext, so it is written straight into
            // the last 32 bytes of the envelope.
            aesGcm.Encrypt(nonce, masterKey32, envelope.AsSpan(p, MasterKeySize), tag);
            return envelope;
        }
        finally
        {
            // Runs even when derivation or encryption throws, so the derived key and the UTF-8
            // copy of the password are cleared either way.
            CryptographicOperations.ZeroMemory(derived);
            CryptographicOperations.ZeroMemory(pass);
        }
    }

    /// <param name="envelope">Read-only span of envelope bytes.</param>
    /// <returns>32-byte master key.</returns>
    public static byte[] Unprotect(ReadOnlySpan<byte> envelope, string password)
    {
        if (!IsEnvelope(envelope))
            throw new ArgumentException("Not a supported Dravonix master key envelope.", nameof(envelope));
        ArgumentNullException.ThrowIfNull(password);

        var p = Magic.Length + 1;
        ReadOnlySpan<byte> salt = envelope.Slice(p, SaltSize);
        p += SaltSize;
        ReadOnlySpan<byte> nonce = envelope.Slice(p, NonceSize);
        p += NonceSize;
        ReadOnlySpan<byte> tag = envelope.Slice(p, TagSize);
        p += TagSize;
        ReadOnlySpan<byte> ciphertext = envelope.Slice(p, MasterKeySize);

        var pass = Encoding.UTF8.GetBytes(password);

        try
        {
            Span<byte> derived = stackalloc byte[MasterKeySize];
            Rfc2898DeriveBytes.Pbkdf2(pass, salt, derived, Pbkdf2Iterations, HashAlgorithmName.SHA256);

            var masterKey = new byte[MasterKeySize];
            using var aesGcm = new AesGcm(derived, TagSize);
            // A tag mismatch throws CryptographicException, so a wrong password and a damaged file
            // end in the same exception below.
            aesGcm.Decrypt(nonce, ciphertext, tag, masterKey);
            CryptographicOperations.ZeroMemory(derived);

            return masterKey;
        }
        catch (CryptographicException ex)
        {
            throw new CryptographicException("Wrong password or corrupted master key file.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }
}
