using System.Security.Cryptography;
using System.Text;
using DravonixVhd.Shared.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Security.Tests;

public class MasterKeyEnvelopeTests
{
    /// <summary>Builds an envelope by the documented layout: DRAVONIX + version + salt + nonce + tag + ciphertext.</summary>
    private static byte[] BuildEnvelope(byte[] masterKey, string password)
    {
        var salt = Enumerable.Range(0, 16).Select(i => (byte)(i * 3)).ToArray();
        var nonce = Enumerable.Range(0, 12).Select(i => (byte)(i + 7)).ToArray();
        byte[] derived;
        using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, MasterKeyEnvelope.Pbkdf2Iterations, HashAlgorithmName.SHA256))
            derived = kdf.GetBytes(32);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(derived), 128, nonce));
        var sealedBytes = new byte[gcm.GetOutputSize(32)];
        gcm.DoFinal(sealedBytes, gcm.ProcessBytes(masterKey, 0, 32, sealedBytes, 0));
        return Encoding.ASCII.GetBytes("DRAVONIX").Concat(new[] { MasterKeyEnvelope.FormatVersion })
            .Concat(salt).Concat(nonce).Concat(sealedBytes.Skip(32)).Concat(sealedBytes.Take(32)).ToArray();
    }

    [Fact]
    public void Unprotect_RightPasswordGivesKey_WrongPasswordAndNonEnvelopeRefused()
    {
        var key = Enumerable.Range(50, 32).Select(i => (byte)i).ToArray();
        var envelope = BuildEnvelope(key, "correct horse");

        Assert.True(MasterKeyEnvelope.IsEnvelope(envelope));
        Assert.Equal(key, MasterKeyEnvelope.Unprotect(envelope, "correct horse"));

        var wrong = Assert.Throws<CryptographicException>(() => MasterKeyEnvelope.Unprotect(envelope, "wrong horse"));
        Assert.Equal("Wrong password or corrupted master key file.", wrong.Message);

        Assert.Throws<ArgumentException>(() => MasterKeyEnvelope.Unprotect(key, "correct horse"));
    }
}
