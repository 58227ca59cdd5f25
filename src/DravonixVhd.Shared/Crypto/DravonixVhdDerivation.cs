using System.Security.Cryptography;
using System.Text;

namespace DravonixVhd.Shared.Crypto;

/// <summary>Deterministic derivation from the 32-byte vault master key.</summary>
public static class DravonixVhdDerivation
{
    /// <summary>UTF-8 salt for the BitLocker password derivation (HMAC data).</summary>
    public const string BitLockerSaltUtf8 = "DravonixVhdSecureFolder_v1";

    /// <summary>HMAC-SHA256 of the salt keyed with the master key (32 bytes).</summary>
    public static byte[] DeriveBitLockerPasswordBytes(ReadOnlySpan<byte> masterKey32)
    {
        // HMAC-SHA256 accepts keys of any length, so this check is what holds callers to the
        // 32-byte master key.
        if (masterKey32.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));

        // Changing this salt changes every password derived from the same master key.
        var salt = Encoding.UTF8.GetBytes(BitLockerSaltUtf8);
        return HmacSha256(masterKey32, salt);
    }

    /// <summary>
    /// The 32 bytes become 64 uppercase hex characters.
    /// </summary>
    public static string DeriveBitLockerPasswordHex(ReadOnlySpan<byte> masterKey32) =>
        Convert.ToHexString(DeriveBitLockerPasswordBytes(masterKey32));

    /// <summary>HMAC over 32-byte challenge.</summary>
    public static byte[] HmacChallengeResponse(ReadOnlySpan<byte> masterKey32, ReadOnlySpan<byte> challenge32)
    {
        if (masterKey32.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));
        if (challenge32.Length != 32)
            throw new ArgumentException("Challenge must be 32 bytes.", nameof(challenge32));

        // The response is always 32 bytes, the SHA-256 output size.
        return HmacSha256(masterKey32, challenge32);
    }

    private static byte[] HmacSha256(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) =>
        HMACSHA256.HashData(key, data);
}
