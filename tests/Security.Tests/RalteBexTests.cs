using System.Collections;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RalteBex;
using Xunit;

namespace Security.Tests;

/// <summary>The real RalteBex program, run in a folder of its own: off Windows C:\Dravonix\... are file names there.</summary>
public sealed class RalteBexService : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("raltebex-").FullName;
    /// <summary>
    /// Path.Combine returns its second argument alone when that argument is rooted. Off Windows
    /// this one is not rooted, so it becomes a file name inside Dir.
    /// </summary>
    public string ConfigPath => Path.Combine(Dir, @"C:\Dravonix\Security\config.json");
    public string LogPath => Path.Combine(Dir, @"C:\Dravonix\Logs\RalteBex.log");
    public string Blacklisted => Path.Combine(Dir, "raltebexevil"); // a copy of sleep under a blacklisted name
    public readonly Process Process;

    public RalteBexService()
    {
        // The config has to exist before the process starts, because the service reads it during
        // start.
        WriteConfig(Dir, 500);
        // This relies on /bin/sleep, so the fixture only runs where that file exists.
        File.Copy("/bin/sleep", Blacklisted);
        Process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "RalteBex.dll")}\"")
        {
            WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // Output is drained so the child never blocks on a full stdout pipe.
        Process.OutputDataReceived += delegate { };
        Process.BeginOutputReadLine();
        // The log file can exist before initialization ends, so the tests wait for the line
        // itself; 60 s leaves room for dotnet startup.
        Until(() => File.Exists(LogPath) && ReadLog().Contains("All security components initialized"), 60);
    }

    public static void WriteConfig(string dir, int monitoringIntervalMs) =>
        File.WriteAllText(Path.Combine(dir, @"C:\Dravonix\Security\config.json"), $$"""
            { "ProtectedProcesses": ["sleep"], "BlacklistedProcesses": ["raltebexevil"],
              "MemoryProtectionExcludedProcesses": ["dotnet", "mono", "mono-sgen"], "AllowedThreatProcesses": ["dotnet"],
              "MonitoringIntervalMs": {{monitoringIntervalMs}} }
            """);

    public string ReadLog()
    {
        // The service still holds the log open for writing, so the read must allow that sharing.
        using var log = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(log).ReadToEnd();
    }

    public JsonElement Config() => JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement;

    /// <summary>
    /// Polls every 100 ms and checks the condition at least once; a TimeoutException fails the test
    /// instead of letting it hang.
    /// </summary>
    public static void Until(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException once the process has already exited, so Dispose
        // still succeeds after a crash.
        try { Process.Kill(); Process.WaitForExit(); } catch (InvalidOperationException) { }
    }
}

/// <summary>A client of pipe RalteBexPipe: newline-delimited JSON, responses and pushed threats on one stream.</summary>
public sealed class RalteBexPipeClient : IDisposable
{
    private readonly NamedPipeClientStream _pipe = new(".", "RalteBexPipe", PipeDirection.InOut);
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    public RalteBexPipeClient()
    {
        _pipe.Connect(10000);
        _reader = new StreamReader(_pipe, Encoding.UTF8);
        // No BOM, so the first line the service reads starts with '{'. AutoFlush sends each
        // command at once, otherwise Send would wait for a reply to an unsent command.
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public JsonElement Send(object command)
    {
        _writer.WriteLine(JsonSerializer.Serialize(command));
        // Only pushed messages carry Type. A threat arriving between the command and its reply is
        // set aside rather than taken as the reply.
        return Next(message => !message.TryGetProperty("Type", out _), 20);
    }

    public JsonElement Threat(int processId, string threatType, int seconds = 30) =>
        Next(m => m.TryGetProperty("Type", out var type) && type.GetString() == "ThreatDetected"
                  && m.GetProperty("ProcessId").GetInt32() == processId && m.GetProperty("ThreatType").GetString() == threatType, seconds);

    /// <summary>
    /// Messages read while waiting for something else, kept in arrival order for a later Send or
    /// Threat.
    /// </summary>
    private readonly List<JsonElement> _unmatched = new();

    private JsonElement Next(Func<JsonElement, bool> match, int seconds)
    {
        // A threat pushed before Threat was called may already have been read off the pipe, so
        // earlier messages are searched first.
        var seen = _unmatched.FindIndex(m => match(m));
        if (seen >= 0)
        {
            var earlier = _unmatched[seen];
            _unmatched.RemoveAt(seen);
            return earlier;
        }
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // A null line means the service closed the pipe.
            var line = _reader.ReadLineAsync().WaitAsync(deadline - DateTime.UtcNow).GetAwaiter().GetResult()
                       ?? throw new IOException("pipe closed");
            var message = JsonDocument.Parse(line).RootElement;
            if (match(message))
                return message;
            _unmatched.Add(message);
        }
    }

    public void Dispose() => _pipe.Dispose();
}

public class RalteBexTests : IClassFixture<RalteBexService>
{
    private readonly RalteBexService _service;

    public RalteBexTests(RalteBexService service) => _service = service;

    [Fact]
    public void Service_StartsKeepsRunningAndWritesItsLog()
    {
        // The wait lets a crash shortly after initialization show up as HasExited.
        Thread.Sleep(2000);
        Assert.False(_service.Process.HasExited);
        var log = _service.ReadLog();
        Assert.Contains("[RalteBex.DravonixSecurityWindowsService] RalteBex started", log);
        Assert.Contains("Waiting for IPC client connection on pipe: RalteBexPipe", log);
    }

    [Fact]
    public void PipeCommands_AnswerAndSetSecurityLevelIsSaved()
    {
        using var pipe = new RalteBexPipeClient();
        Assert.Equal("Pong", pipe.Send(new { Command = "Ping" }).GetProperty("Message").GetString());

        var status = pipe.Send(new { Command = "GetSecurityStatus" }).GetProperty("Data");
        Assert.Equal("Active", status.GetProperty("Status").GetString());
        Assert.True(status.GetProperty("ProtectedProcesses").GetInt32() > 0);
        Assert.Equal("NORMAL", status.GetProperty("SecurityLevel").GetString());

        // "sleep" is a protected name in the config, so this PID must be listed.
        using var sleeper = Process.Start("sleep", "60");
        try
        {
            var processes = pipe.Send(new { Command = "GetProtectedProcesses" }).GetProperty("Data").EnumerateArray().ToList();
            Assert.Contains(processes, p => p.GetProperty("ProcessId").GetInt32() == sleeper.Id && p.GetProperty("ProcessName").GetString() == "sleep");
            Assert.All(processes, p => Assert.Equal("sleep", p.GetProperty("ProcessName").GetString()));
        }
        finally
        {
            sleeper.Kill();
        }

        Assert.Equal("ok", pipe.Send(new { Command = "SetSecurityLevel", Level = "FULL_SECURE" }).GetProperty("Status").GetString());
        Assert.Equal("FULL_SECURE", pipe.Send(new { Command = "GetSecurityStatus" }).GetProperty("Data").GetProperty("SecurityLevel").GetString());
        Assert.True(_service.Config().GetProperty("BlockUnsignedDlls").GetBoolean());
        // Restored to NORMAL, since the fixture is shared and other tests expect NORMAL status.
        pipe.Send(new { Command = "SetSecurityLevel", Level = "NORMAL" });
        Assert.False(_service.Config().GetProperty("BlockUnknownProcesses").GetBoolean());
        Assert.Equal("NORMAL", pipe.Send(new { Command = "GetSecurityStatus" }).GetProperty("Data").GetProperty("SecurityLevel").GetString());

        var unknown = pipe.Send(new { Command = "Format" });
        Assert.Equal("error", unknown.GetProperty("Status").GetString());
        Assert.Equal("Unknown command", unknown.GetProperty("Message").GetString());
    }

    [Fact]
    public void BlacklistedProcess_IsPushed_BlockKillsIt_AllowWhitelistsAndSaves()
    {
        using var pipe = new RalteBexPipeClient();
        // The client connects first so the pushed threat has somewhere to go.
        using var blocked = Process.Start(_service.Blacklisted, "60");
        var threat = pipe.Threat(blocked.Id, "UnauthorizedProcess");
        Assert.Equal("Critical", threat.GetProperty("Severity").GetString());
        Assert.True(threat.GetProperty("Blocked").GetBoolean());
        Assert.Equal("error", pipe.Send(new { Command = "BlockThreat" }).GetProperty("Status").GetString()); // no ProcessId
        Assert.Equal("Process terminated", pipe.Send(new { Command = "BlockThreat", Parameters = new { ProcessId = blocked.Id } }).GetProperty("Message").GetString());
        Assert.True(blocked.WaitForExit(10000));

        // AllowThreat saves the name to the shared config, so later runs of raltebexevil in this
        // fixture are allowed.
        using var allowed = Process.Start(_service.Blacklisted, "60");
        try
        {
            pipe.Threat(allowed.Id, "UnauthorizedProcess");
            Assert.Equal("Threat allowed", pipe.Send(new { Command = "AllowThreat", Parameters = new { ProcessId = allowed.Id } }).GetProperty("Message").GetString());
            Assert.False(allowed.HasExited);
            Assert.Contains("raltebexevil", _service.Config().GetProperty("AllowedThreatProcesses").EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            allowed.Kill();
        }
    }

    [Fact]
    public void ChangedCodeBytes_RaiseMemoryTampering_ImageBaseIsNoApiEntry()
    {
        // A process that maps a file read/write/execute where the kernel puts it (above 2 GB), then changes its first byte to a jmp.
        var script = Path.Combine(_service.Dir, "tamper.py");
        File.WriteAllText(script, """
            import ctypes, os, sys
            libc = ctypes.CDLL(None)
            libc.mmap.restype = ctypes.c_void_p
            libc.mmap.argtypes = [ctypes.c_void_p, ctypes.c_size_t, ctypes.c_int, ctypes.c_int, ctypes.c_int, ctypes.c_long]
            open(sys.argv[1], 'wb').write(b'\x90' * 4096)
            address = libc.mmap(None, 4096, 7, 0x01, os.open(sys.argv[1], os.O_RDWR), 0)
            print(hex(address), flush=True)
            sys.stdin.readline()
            ctypes.memmove(address, b'\xe9', 1)
            print('changed', flush=True)
            sys.stdin.readline()
            """);
        using var pipe = new RalteBexPipeClient();
        using var tampered = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{Path.Combine(_service.Dir, "hook.bin")}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        try
        {
            // Matches the service's address format, e.g. "0x7f12ab000000" becomes
            // "0x7F12AB000000".
            var address = "0x" + tampered.StandardOutput.ReadLine()!.Substring(2).ToUpperInvariant();
            Thread.Sleep(8000); // the start event registers it; a memory check (every 5 s) then reads the mapping's first bytes
            // The script waits on stdin, so the byte only changes after the service has read the
            // original.
            tampered.StandardInput.WriteLine();
            Assert.Equal("changed", tampered.StandardOutput.ReadLine());

            var memory = pipe.Threat(tampered.Id, "MemoryTampering");
            Assert.Contains("Address: " + address, memory.GetProperty("Details").GetString());
            Thread.Sleep(11000); // two hook checks: the jmp sits at the mapping's base, which holds no entry point
            Assert.DoesNotContain($"API hooking detected: PID={tampered.Id}", _service.ReadLog());
        }
        finally
        {
            tampered.Kill();
        }
    }
}

public class RalteBexProcessEventTests
{
    [Fact]
    public async Task ProcessStartAndStop_RegisterAndUnregisterWithMemoryAndHookChecks()
    {
        var dir = Directory.CreateTempSubdirectory("raltebex-").FullName;
        // 600000 ms is ten minutes, longer than the test.
        RalteBexService.WriteConfig(dir, 600000); // no periodic checks in this test: only the events change the registrations
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        var service = new DravonixSecurityWindowsService(NullLogger<DravonixSecurityWindowsService>.Instance, NullLoggerFactory.Instance);
        try
        {
            await service.StartAsync(CancellationToken.None);
            // These are private fields read by reflection. Renaming them in the service breaks
            // this test at run time, not at compile time.
            object? Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
            IDictionary Snapshots(string checker) => (IDictionary)Field(Field(service, checker)!, "_processSnapshots")!;
            // The sleeper must start only after ProcessStarted has a subscriber, or its start
            // event would be missed.
            RalteBexService.Until(() => Field(service, "_processMonitor") is { } monitor && Field(monitor, "ProcessStarted") != null, 60);

            using var sleeper = Process.Start("sleep", "60");
            // Both snapshot tables are keyed by PID.
            RalteBexService.Until(() => Snapshots("_memoryProtector").Contains(sleeper.Id) && Snapshots("_apiHookDetector").Contains(sleeper.Id), 20);
            sleeper.Kill();
            RalteBexService.Until(() => !Snapshots("_memoryProtector").Contains(sleeper.Id) && !Snapshots("_apiHookDetector").Contains(sleeper.Id), 20);
        }
        finally
        {
            // Stopped before the directory is restored, so the service never resolves its paths
            // elsewhere.
            await service.StopAsync(CancellationToken.None);
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void MalformedConfig_StopsTheStartAndLogsWhy()
    {
        var dir = Directory.CreateTempSubdirectory("raltebex-").FullName;
        // The missing closing bracket makes this invalid JSON.
        File.WriteAllText(Path.Combine(dir, @"C:\Dravonix\Security\config.json"), "{ \"ProtectedProcesses\": [\"sleep\" }");
        using var service = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "RalteBex.dll")}\"")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        service.OutputDataReceived += delegate { };
        service.ErrorDataReceived += delegate { };
        // Both streams are drained so the child never blocks while writing its error output.
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        try
        {
            Assert.True(service.WaitForExit(30000)); // no start on an empty config: the reason goes to its log
            Assert.Contains("Failed to load security config", File.ReadAllText(Path.Combine(dir, @"C:\Dravonix\Logs\RalteBex.log")));
        }
        finally
        {
            try { service.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
