// Compat layer for the net48 projects: .NET 5+ APIs the suite calls that the Polyfill package lacks.
// Each member hands on to what .NET Framework (or BouncyCastle for AES-GCM) already does.
#if NETFRAMEWORK
namespace System.Security.Cryptography
{
    internal static class HmacSha256Compat
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
            {
                using var hmac = new HMACSHA256(key.ToArray());
                return hmac.ComputeHash(source.ToArray());
            }

            public static byte[] HashData(byte[] key, byte[] source) => HashData(key.AsSpan(), source.AsSpan());
        }
    }

    internal static class Rfc2898DeriveBytesCompat
    {
        extension(Rfc2898DeriveBytes)
        {
            public static void Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, Span<byte> destination, int iterations, HashAlgorithmName hashAlgorithm)
            {
                using var kdf = new Rfc2898DeriveBytes(password.ToArray(), salt.ToArray(), iterations, hashAlgorithm);
                kdf.GetBytes(destination.Length).CopyTo(destination);
            }
        }
    }

    /// <summary>AES-GCM (net48 has none) over BouncyCastle's GcmBlockCipher.</summary>
    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
        {
            _key = key.ToArray();
            _tagSize = tagSizeInBytes;
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
        {
            var output = Run(true, nonce, plaintext.ToArray());
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
        {
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            try
            {
                Run(false, nonce, input).CopyTo(plaintext);
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
            {
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
            }
        }

        private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input)
        {
            var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            gcm.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(_key), _tagSize * 8, nonce.ToArray()));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            var len = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, len);
            return output;
        }

        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }
}
#endif
#if NETFRAMEWORK && WINFORMS
namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }

    internal static class ApplicationCompat
    {
        extension(Application)
        {
            /// <summary>net48 reads DPI awareness from app.config/manifest; accepted here as a no-op.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
        }
    }
}

/// <summary>What the .NET 6+ WinForms template generates for each program.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace System.Windows.Forms
{
    internal static class TextBoxCompat
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox textBox)
        {
            /// <summary>net48 has no cue banner: the text is kept, nothing is drawn.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
                set { Placeholders.Remove(textBox); Placeholders.Add(textBox, value); }
            }
        }
    }
}
#endif
