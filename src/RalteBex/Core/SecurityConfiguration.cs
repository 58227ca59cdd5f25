/*
 * Holds the security settings as a JSON-serializable object kept in one fixed file. Load reads and
 * deserializes that file when it exists and yields a non-null object. Otherwise it builds
 * defaults, fills two of the lists, writes them with Save and returns them, so the first call
 * creates the file. Both methods wrap any failure in a new Exception whose message includes the
 * inner message, and they keep the original as InnerException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalteBex.Core
{
    public class SecurityConfiguration
    {
        public bool EnableProcessMonitoring { get; set; } = true;
        public bool EnableDllInjectionProtection { get; set; } = true;
        public bool EnableMemoryProtection { get; set; } = true;
        public bool EnableApiHookDetection { get; set; } = true;
        public bool BlockRemoteThreads { get; set; } = true;
        public bool EnableNetworkMonitoring { get; set; }
        public bool EnableFileSystemProtection { get; set; }
        public List<string> ProtectedProcesses { get; set; } = new List<string>();
        public List<string> WhitelistedProcesses { get; set; } = new List<string>();
        public List<string> BlacklistedProcesses { get; set; } = new List<string>();
        public bool BlockUnknownProcesses { get; set; }
        public bool BlockUnsignedDlls { get; set; }
        public bool BlockMemoryWrites { get; set; }
        public List<string> MemoryProtectionExcludedProcesses { get; set; } = new List<string>();
        public List<string> AllowedThreatProcesses { get; set; } = new List<string>();
        /// <summary>
        /// Used by ProcessMonitor's verification loop as its Task.Delay argument, so the default
        /// 1000 gives roughly one pass per second.
        /// </summary>
        public int MonitoringIntervalMs { get; set; } = 1000;
        public int LogRetentionDays { get; set; } = 30;

        private static readonly string ConfigFilePath = @"C:\Dravonix\Security\config.json";

        public static SecurityConfiguration Load()
        {
            try
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                // GetDirectoryName returns null or empty for a root path, and this check skips
                // CreateDirectory in that case.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to the defaults, which then overwrite it. Malformed JSON throws and is
                    // wrapped below.
                    var config = JsonSerializer.Deserialize<SecurityConfiguration>(json);
                    if (config != null)
                    {
                        return config;
                    }
                }

            // The defaults are added here and not in the initializers, so a loaded file that omits
            // one of these lists gets an empty list rather than these names.
            var defaultConfig = new SecurityConfiguration();
            // 기본 보호 프로세스 등록
            defaultConfig.ProtectedProcesses.AddRange(new[]
            {
                "lsass.exe", "winlogon.exe", "csrss.exe", "services.exe", "smss.exe"
            });
            // 메모리 보호에서 제외할 예외 프로세스 등록 (쓰기 권한 변경 스캔 오진 방지)
            defaultConfig.MemoryProtectionExcludedProcesses.AddRange(new[]
            {
                "explorer.exe", "Hwp.exe", "HNetCom.Agent.exe", "chrome.exe", "msedge.exe", "firefox.exe",
                "devenv.exe", "Code.exe", "notepad++.exe", "winword.exe", "excel.exe", "powerpnt.exe"
            });
            
            // A failing save makes Load throw too, and the message nests, as in "Failed to load
            // security config: Failed to save security config: ...".
            defaultConfig.Save();
            return defaultConfig;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load security config: {ex.Message}", ex);
            }
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // UnsafeRelaxedJsonEscaping leaves non-ASCII text and characters such as + or &
                // unescaped, so the written file stays readable.
                var options = new JsonSerializerOptions 
                { 
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping 
                };
                var json = JsonSerializer.Serialize(this, options);
                // Encoding.UTF8 makes WriteAllText emit a byte-order mark, and ReadAllText in Load
                // detects and skips it.
                File.WriteAllText(ConfigFilePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save security config: {ex.Message}", ex);
            }
        }
    }
}
