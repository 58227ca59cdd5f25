/*
 * Defines the JSON file that maps NFC values to Windows account credentials, plus authentication
 * settings, stored by default under the machine-wide application data folder. NfcCredentialStore
 * loads it with Load, edits its Mappings list in memory and writes it back with Save. Entries are
 * matched on a value with dashes and colons removed, upper-cased. Password fields pass through
 * ProtectedPasswordConverter, so they are stored encrypted with the current user's DPAPI key and
 * decrypted on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaLor
{
    /// <summary>
    /// NFC credential mapping information
    /// </summary>
    public class NfcCredentialMapping
    {
        /// <summary>
        /// Compared after removing dashes and colons and upper-casing, so "04:a1-b2" and "04A1B2"
        /// are the same key.
        /// </summary>
        [JsonPropertyName("nfcUid")]
        public string NfcUid { get; set; } = "";

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        /// <summary>
        /// "." means local; NfcAuthenticationService then passes the bare username without a domain
        /// prefix.
        /// </summary>
        [JsonPropertyName("domain")]
        public string Domain { get; set; } = ".";

        /// <summary>
        /// Null when absent; the converter leaves null and empty text unchanged.
        /// </summary>
        [JsonPropertyName("password")]
        [JsonConverter(typeof(ProtectedPasswordConverter))]
        public string? Password { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// NFC authentication settings
    /// </summary>
    public class NfcSettings
    {
        [JsonPropertyName("requirePassword")]
        public bool RequirePassword { get; set; } = false;

        [JsonPropertyName("autoLoginEnabled")]
        public bool AutoLoginEnabled { get; set; } = true;

        [JsonPropertyName("loginTimeoutSeconds")]
        public int LoginTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Used by LogAuthentication, which creates the folder on first write.
        /// </summary>
        [JsonPropertyName("logPath")]
        public string LogPath { get; set; } = @"C:\ProgramData\NordaLor\logs\nfc_auth.log";

        /// <summary>
        /// Enable OTP auto-login feature
        /// </summary>
        [JsonPropertyName("otpAutoLogin")]
        public bool OtpAutoLogin { get; set; } = true;

        /// <summary>
        /// Auto-login username (default: Administrator)
        /// </summary>
        [JsonPropertyName("otpAutoLoginUser")]
        public string OtpAutoLoginUser { get; set; } = "Administrator";

        /// <summary>
        /// Auto-login domain (default: . for local)
        /// </summary>
        [JsonPropertyName("otpAutoLoginDomain")]
        public string OtpAutoLoginDomain { get; set; } = ".";

        /// <summary>
        /// Registered password for auto-login
        /// </summary>
        [JsonPropertyName("otpAutoLoginPassword")]
        [JsonConverter(typeof(ProtectedPasswordConverter))]
        public string OtpAutoLoginPassword { get; set; } = "";
    }

    /// <summary>
    /// NFC credential mapping storage
    /// </summary>
    public class NfcCredentialStore
    {
        /// <summary>
        /// Resolves to NordaLor\NfcCredentialMapping.json under the machine-wide application data
        /// folder and is used whenever no path is given to Load or Save.
        /// </summary>
        private static readonly string DefaultConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NordaLor",
            "NfcCredentialMapping.json"
        );

        /// <summary>
        /// Kept in insertion order; AddMapping keeps at most one entry per normalized UID.
        /// </summary>
        [JsonPropertyName("mappings")]
        public List<NfcCredentialMapping> Mappings { get; set; } = new();

        [JsonPropertyName("settings")]
        public NfcSettings Settings { get; set; } = new();

        /// <summary>
        /// As a private field it is not serialized, so it applies only to this loaded instance.
        /// </summary>
        private bool loadFailed; // an unreadable file is not overwritten by the empty store Load gave in its place

        /// <summary>
        /// Has three outcomes. A missing file gives an empty store that Save may later write. A
        /// file holding JSON null also gives an empty store. A read or parse failure logs to the
        /// console and returns an empty store flagged loadFailed.
        /// </summary>
        public static NfcCredentialStore Load(string configPath = null)
        {
            var path = configPath ?? DefaultConfigPath;
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // Default options are used here, yet names still match Save's output because
                    // every property carries a JsonPropertyName.
                    return JsonSerializer.Deserialize<NfcCredentialStore>(json) ?? new NfcCredentialStore();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load NFC credential store: {ex.Message}");
                return new NfcCredentialStore { loadFailed = true };
            }

            return new NfcCredentialStore();
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the whole file. Any failure is logged and
        /// rethrown, including when this store came from a failed Load.
        /// </summary>
        public void Save(string configPath = null)
        {
            var path = configPath ?? DefaultConfigPath;
            try
            {
                if (loadFailed)
                    throw new InvalidOperationException($"{path} could not be read, so it is not overwritten");

                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The camel-case policy does not change these properties, since JsonPropertyName
                // fixes each name.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to save NFC credential store: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns null for a blank argument or no match; if several entries normalize to the same
        /// value, the first in the list wins.
        /// </summary>
        public NfcCredentialMapping FindByNfcUid(string nfcUid)
        {
            if (string.IsNullOrWhiteSpace(nfcUid))
                return null;

            var normalizedUid = nfcUid.Replace("-", "").Replace(":", "").ToUpperInvariant();
            return Mappings.FirstOrDefault(m =>
                m.NfcUid.Replace("-", "").Replace(":", "").ToUpperInvariant() == normalizedUid);
        }

        /// <summary>
        /// Replaces any entry whose UID normalizes the same, so adding a card again overwrites its
        /// earlier credentials instead of duplicating them. Changes stay in memory until Save.
        /// </summary>
        public void AddMapping(NfcCredentialMapping mapping)
        {
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.NfcUid))
                throw new ArgumentException("Invalid mapping");

            // Remove existing mapping with same UID
            RemoveMapping(mapping.NfcUid);

            Mappings.Add(mapping);
        }

        /// <summary>
        /// Removes only the first matching entry and reports whether one was found.
        /// </summary>
        public bool RemoveMapping(string nfcUid)
        {
            var mapping = FindByNfcUid(nfcUid);
            if (mapping != null)
            {
                Mappings.Remove(mapping);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends one line per attempt to Settings.LogPath, such as "&lt;time&gt; | NFC: 04A1B2 |
        /// User: user1 | Success: True | Authentication triggered". Any error, including an invalid
        /// path, is swallowed.
        /// </summary>
        public void LogAuthentication(string nfcUid, string username, bool success, string message = null)
        {
            try
            {
                var logPath = Settings.LogPath;
                var directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | NFC: {nfcUid} | User: {username} | " +
                              $"Success: {success} | {message ?? ""}\n";
                File.AppendAllText(logPath, logEntry);
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }

    /// <summary>
    /// Keeps a password in the mapping file as a DPAPI (current user) blob in Base64; a plain one written before is read as it is.
    /// </summary>
    internal sealed class ProtectedPasswordConverter : JsonConverter<string?>
    {
        /// <summary>
        /// A value that is not Base64 (FormatException) or cannot be decrypted with this user's key
        /// (CryptographicException) is returned unchanged. A plain password written earlier
        /// therefore loads as is and is encrypted on the next Save.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            try
            {
                return string.IsNullOrEmpty(value) ? value
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return value;
            }
        }

        /// <summary>
        /// Empty text is written as is; anything else becomes a Base64 DPAPI blob bound to the
        /// current user's key.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
            writer.WriteStringValue(string.IsNullOrEmpty(value) ? value
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));
    }
}
