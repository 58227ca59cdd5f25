using BravaTro;
using Xunit;

namespace Security.Tests;

public class DravonixConfigTests
{
    [Fact]
    public void DravonixConfig_SaveThenLoadReadsTheFile()
    {
        // A fresh folder per run, so a file left by an earlier run cannot satisfy the NotEmpty
        // check or supply the loaded values.
        var dir = Path.Combine(Path.GetTempPath(), "dravonix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir; // off Windows C:\Dravonix\config.json is a file name in the current directory
        try
        {
            var config = new DravonixConfig { ServerIp = "127.0.0.1", Port = 3223, UserId = "alice" };
            config.Save();
            Assert.NotEmpty(Directory.GetFiles(dir));

            var loaded = DravonixConfig.Load();
            Assert.Equal("127.0.0.1", loaded.ServerIp);
            Assert.Equal(3223, loaded.Port);
            Assert.Equal("alice", loaded.UserId);
        }
        finally
        {
            // The current directory is process-wide, so it is restored even on failure; otherwise
            // later tests would resolve relative paths here.
            Environment.CurrentDirectory = previous;
        }
    }
}
