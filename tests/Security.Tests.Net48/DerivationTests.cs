using System.Security.Cryptography;
using Dravonix.Shared.Crypto;
using DravonixVhd.Shared.Crypto;
using Xunit;

namespace Security.Tests;

public class DerivationTests
{
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly byte[] Challenge = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();

    private static byte[] Hmac(byte[] key, byte[] data)
    {
        using var h = new HMACSHA256(key);
        return h.ComputeHash(data);
    }

    [Fact]
    public void DravonixDerivation_BitLockerPasswordAndChallengeResponse()
    {
        var expected = Hmac(Key, System.Text.Encoding.UTF8.GetBytes("DravonixSecureFolder_v1"));
        Assert.Equal(expected, DravonixDerivation.DeriveBitLockerPasswordBytes(Key));
        Assert.Equal(BitConverter.ToString(expected).Replace("-", ""), DravonixDerivation.DeriveBitLockerPasswordHex(Key));
        Assert.Equal(Hmac(Key, Challenge), DravonixDerivation.HmacChallengeResponse(Key, Challenge));
        Assert.Throws<ArgumentException>(() => DravonixDerivation.DeriveBitLockerPasswordBytes(new byte[31]));
        Assert.Throws<ArgumentException>(() => DravonixDerivation.HmacChallengeResponse(Key, new byte[16]));
    }

    [Fact]
    public void DravonixVhdDerivation_BitLockerPasswordAndChallengeResponse()
    {
        var expected = Hmac(Key, System.Text.Encoding.UTF8.GetBytes("DravonixVhdSecureFolder_v1"));
        Assert.Equal(BitConverter.ToString(expected).Replace("-", ""), DravonixVhdDerivation.DeriveBitLockerPasswordHex(Key));
        Assert.Equal(Hmac(Key, Challenge), DravonixVhdDerivation.HmacChallengeResponse(Key, Challenge));
        Assert.Throws<ArgumentException>(() => DravonixVhdDerivation.HmacChallengeResponse(new byte[33], Challenge));
        Assert.Throws<ArgumentException>(() => DravonixVhdDerivation.HmacChallengeResponse(Key, new byte[31]));
    }
}
