using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaTro
{
    public sealed class DravonixServiceSettings
    {
        /// <summary>빌드·서비스 공통 기본 경로.</summary>
        public const string DefaultPath = @"C:\Dravonix\setting.json";

        [JsonPropertyName("active_plugin")]
        public string ActivePlugin { get; set; } = "SERVER";

        [JsonPropertyName("plugins")]
        public Dictionary<string, bool> Plugins { get; set; } = new()
        {
            ["SERVER"] = true,
            ["MVP_HMAC"] = true,
            ["NFC"] = false,
            ["ESP"] = false,
        };

        [JsonPropertyName("security")]
        public DravonixSecuritySettings Security { get; set; } = new();

        public static DravonixServiceSettings Load(string? path = null)
        {
            path ??= DefaultPath;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var opts = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true,
                    };
                    var o = JsonSerializer.Deserialize<DravonixServiceSettings>(json, opts);
                    if (o != null)
                    {
                        return o;
                    }
                }
            }
            catch
            {
                // invalid JSON → defaults; the file stays as it is
                return new DravonixServiceSettings();
            }

            var created = new DravonixServiceSettings();
            try
            {
                created.Save(path);
            }
            catch
            {
                // service may lack write permission elsewhere
            }

            return created;
        }

        public void Save(string? path = null)
        {
            path ??= DefaultPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(this, JsonOptions());
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        public bool IsPluginEnabled(string pluginId)
        {
            foreach (var kv in Plugins)
            {
                if (string.Equals(kv.Key, pluginId, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }

            return false;
        }

        private static JsonSerializerOptions JsonOptions() =>
            new()
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
    }
}
