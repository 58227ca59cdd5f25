using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaLor
{
    /// <summary>
    /// NFC credential mapping information
    /// </summary>
    public class NfcCredentialMapping
    {
        [JsonPropertyName("nfcUid")]
        public string NfcUid { get; set; } = "";

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [JsonPropertyName("domain")]
        public string Domain { get; set; } = ".";

        [JsonPropertyName("password")]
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
        public string OtpAutoLoginPassword { get; set; } = "";
    }

    /// <summary>
    /// NFC credential mapping storage
    /// </summary>
    public class NfcCredentialStore
    {
        private static readonly string DefaultConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NordaLor",
            "NfcCredentialMapping.json"
        );

        [JsonPropertyName("mappings")]
        public List<NfcCredentialMapping> Mappings { get; set; } = new();

        [JsonPropertyName("settings")]
        public NfcSettings Settings { get; set; } = new();

        public static NfcCredentialStore Load(string configPath = null)
        {
            var path = configPath ?? DefaultConfigPath;
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    return JsonSerializer.Deserialize<NfcCredentialStore>(json) ?? new NfcCredentialStore();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load NFC credential store: {ex.Message}");
            }

            return new NfcCredentialStore();
        }

        public void Save(string configPath = null)
        {
            var path = configPath ?? DefaultConfigPath;
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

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

        public NfcCredentialMapping FindByNfcUid(string nfcUid)
        {
            if (string.IsNullOrWhiteSpace(nfcUid))
                return null;

            var normalizedUid = nfcUid.Replace("-", "").Replace(":", "").ToUpperInvariant();
            return Mappings.FirstOrDefault(m =>
                m.NfcUid.Replace("-", "").Replace(":", "").ToUpperInvariant() == normalizedUid);
        }

        public void AddMapping(NfcCredentialMapping mapping)
        {
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.NfcUid))
                throw new ArgumentException("Invalid mapping");

            // Remove existing mapping with same UID
            RemoveMapping(mapping.NfcUid);

            Mappings.Add(mapping);
        }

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
}
