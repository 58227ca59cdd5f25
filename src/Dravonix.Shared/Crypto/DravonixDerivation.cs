using System;
using System.Security.Cryptography;
using System.Text;

namespace Dravonix.Shared.Crypto;

public static class DravonixDerivation
{
    /// <summary>UTF-8 salt string for HMAC-SHA256(masterKey, salt).</summary>
    public const string BitLockerSaltUtf8 = "DravonixSecureFolder_v1";

    /// <summary>32-byte material for BitLocker password bytes (HMAC-SHA256(masterKey, UTF-8(salt))).</summary>
    public static byte[] DeriveBitLockerPasswordBytes(ReadOnlySpan<byte> masterKey32)
    {
        // HMAC accepts a key of any length, so this check is what rejects a wrong-sized master key
        // instead of quietly deriving a different password.
        if (masterKey32.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));
        // Changing the salt changes the derived password for every master key.
        var salt = Encoding.UTF8.GetBytes(BitLockerSaltUtf8);
        return HmacSha256(masterKey32, salt);
    }

    /// <summary>Uppercase hex (64 chars) of the derived BitLocker password bytes.</summary>
    public static string DeriveBitLockerPasswordHex(ReadOnlySpan<byte> masterKey32)
        => Convert.ToHexString(DeriveBitLockerPasswordBytes(masterKey32));

    /// <summary>HMAC-SHA256(masterKey, 32-byte challenge) only (raw bytes in/out).</summary>
    public static byte[] HmacChallengeResponse(ReadOnlySpan<byte> masterKey32, ReadOnlySpan<byte> challenge32)
    {
        if (masterKey32.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));
        // The challenge is rejected unless it is exactly 32 bytes; the response is always 32
        // bytes.
        if (challenge32.Length != 32)
            throw new ArgumentException("Challenge must be 32 bytes.", nameof(challenge32));
        return HmacSha256(masterKey32, challenge32);
    }

    private static byte[] HmacSha256(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
        => HMACSHA256.HashData(key, data);
}
