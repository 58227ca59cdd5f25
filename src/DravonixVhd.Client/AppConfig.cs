using System.Text.Json;
using System.Text.Json.Nodes;
using DravonixVhd.Client.Configuration;

namespace DravonixVhd.Client;

/// <summary>Reads and writes the <c>DravonixVhd</c> section of appsettings.json next to the exe.</summary>
internal static class AppConfig
{
    public const string SectionName = "DravonixVhd";

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static DravonixVhdOptions Load()
    {
        if (!File.Exists(FilePath))
            return new DravonixVhdOptions();

        var section = JsonNode.Parse(File.ReadAllText(FilePath))?[SectionName];
        return section?.Deserialize<DravonixVhdOptions>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new DravonixVhdOptions();
    }

    /// <summary>Replaces the section, keeping the file's other sections.</summary>
    public static void Save(DravonixVhdOptions options)
    {
        var root = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
        root ??= new JsonObject();
        root[SectionName] = JsonSerializer.SerializeToNode(options);
        File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
