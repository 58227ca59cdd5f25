using System.Security.Cryptography;
using System.Text;

namespace DravonixVhd.Client.Storage;

/// <summary>The typed master password cached on this PC with DPAPI CurrentUser (only this Windows user can read it).</summary>
internal static class StoredMasterPassword
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DravonixVhd",
        "master-password.bin");

    /// <summary>
    /// Returns false with an empty password when the file is missing or will not decrypt, such as a
    /// file written by another Windows user. Other IO errors still throw.
    /// </summary>
    public static bool TryLoad(out string password)
    {
        password = "";
        if (!File.Exists(FilePath))
            return false;
        try
        {
            password = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites any previously cached password.
    /// </summary>
    public static void Save(string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(
            FilePath,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
    }

    public static void Delete()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
