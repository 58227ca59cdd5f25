using System.Security.Cryptography;
using DravonixVhd.Shared.Crypto;

namespace DravonixVhd.Client.Storage;

/// <summary>The 32-byte vault master key file: DPAPI LocalMachine blob, or a password envelope (<see cref="MasterKeyEnvelope"/>).</summary>
public sealed class MasterKeyStore
{
    private readonly string _path;

    public MasterKeyStore(string path) => _path = path;

    public bool Exists => File.Exists(_path);

    public void Save(byte[] masterKey32, string? password)
    {
        if (masterKey32.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes.", nameof(masterKey32));

        // A null or empty password selects DPAPI LocalMachine, which any account on this PC can
        // unprotect. A non-empty password selects the password envelope instead.
        var blob = string.IsNullOrEmpty(password)
            ? ProtectedData.Protect(masterKey32, null, DataProtectionScope.LocalMachine)
            : MasterKeyEnvelope.Protect(masterKey32, password!);
        // GetFullPath makes a bare file name still yield a directory. An empty directory is
        // skipped because CreateDirectory throws on it.
        var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(_path, blob);
    }

    /// <param name="getPassword">Asked only when the file is a password envelope.</param>
    public byte[] Load(Func<string?>? getPassword)
    {
        var blob = File.ReadAllBytes(_path);
        // A file counts as an envelope only on exact length, magic and version. Anything else is
        // unprotected as a DPAPI blob.
        if (MasterKeyEnvelope.IsEnvelope(blob))
        {
            var password = getPassword?.Invoke();
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Master key file is password-protected: enter the master password.");
            return MasterKeyEnvelope.Unprotect(blob, password!);
        }

        var key = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
        // DPAPI returns whatever bytes were sealed, so the length is checked here. The envelope
        // path always yields 32 bytes.
        if (key.Length != 32)
            throw new CryptographicException("Master key file does not hold a 32-byte key.");
        return key;
    }
}
