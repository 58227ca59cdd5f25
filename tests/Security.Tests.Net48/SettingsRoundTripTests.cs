using BravaTro;
using Xunit;

namespace Security.Tests;

public class SettingsRoundTripTests
{
    [Fact]
    public void DravonixServiceSettings_SaveLoadAndPluginLookup()
    {
        // The folder is never created here, so Save must create it.
        var path = Path.Combine(Path.GetTempPath(), "dravonix-" + Guid.NewGuid().ToString("N"), "setting.json");
        var settings = new DravonixServiceSettings { ActivePlugin = "MVP_HMAC" };
        settings.Plugins["NFC"] = true;
        settings.Security.TokenExpirySec = 45;
        settings.Save(path);

        var loaded = DravonixServiceSettings.Load(path);
        Assert.Equal("MVP_HMAC", loaded.ActivePlugin);
        Assert.Equal(45, loaded.Security.TokenExpirySec);
        // The lookup ignores case: "nfc" finds the "NFC" entry.
        Assert.True(loaded.IsPluginEnabled("nfc"));
        Assert.False(loaded.IsPluginEnabled("ESP"));
        Assert.False(loaded.IsPluginEnabled("UNKNOWN"));

        File.WriteAllText(path, "{ not json");
        // An unreadable file loads as defaults, with ActivePlugin "SERVER".
        Assert.Equal("SERVER", DravonixServiceSettings.Load(path).ActivePlugin);
        Assert.Equal("{ not json", File.ReadAllText(path)); // a file that fails to load is not overwritten
    }
}
