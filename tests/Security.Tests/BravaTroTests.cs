using System.Diagnostics;
using NordaLor;
using Xunit;

namespace Security.Tests;

/// <summary>BravaTro as a process in its own directory, talked to through NordaLor's ServiceIpcClient and the phone stand-in.</summary>
public class BravaTroTests
{
    private static readonly string RepoRoot = FindRepoRoot();

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Security.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    private sealed class BravaTroRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bravatro-" + Guid.NewGuid().ToString("N"));
        private Process? _process;

        /// <summary>
        /// On Linux a path like @"C:\Dravonix\x" is not rooted. It becomes one file in Dir whose
        /// name contains the backslashes, and this is where the program writes it.
        /// </summary>
        public string PathOf(string windowsPath) => Path.Combine(Dir, windowsPath);

        public string Log => File.ReadAllText(PathOf(@"C:\Dravonix\Logs\BravaTro.log"));

        public async Task StartAsync(string settingJson, string configJson)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathOf(@"C:\Dravonix\setting.json"), settingJson);
            File.WriteAllText(PathOf(@"C:\Dravonix\config.json"), configJson);
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "BravaTro.dll")}\"")
            {
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.Environment["Logging__LogLevel__BravaTro"] = "Debug";
            _process = Process.Start(psi)!;
            // The empty handlers plus async reads keep both pipes drained, so the service never
            // blocks on a full pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Ping is polled up to 60 × 500 ms = 30 s. If it never answers, this returns without
            // error and the assertions fail.
            for (var i = 0; i < 60 && !await ServiceIpcClient.PingServiceAsync(); i++) await Task.Delay(500);
        }

        public string Phone(params string[] args)
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", "cassiopeia.py"));
            psi.ArgumentList.Add("phone");
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var phone = Process.Start(psi)!;
            var output = phone.StandardOutput.ReadToEnd();
            phone.WaitForExit();
            // This gives the service 300 ms to log and update its state before the caller asserts.
            Thread.Sleep(300);
            return output;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. InvalidOperationException covers a process
            // that has already exited.
            try { _process?.Kill(true); _process?.WaitForExit(5000); } catch (InvalidOperationException) { }
            // An IOException, e.g. a file still held, leaves the directory behind rather than
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task BravaTro_StartsLogsAnswersPingAndServiceStatusFromConfig_AndLogsRalteBexThreats()
    {
        using var run = new BravaTroRun();
        await run.StartAsync("{}", """{"ServerIp":"127.0.0.1","EspDeviceAuthTcpPort":3225,"RequireEspTcpPortForDeviceProof":true,"ElevationTicketTtlSeconds":60,"ElevationTicketDeviceProofMaxAgeMinutes":7}""");

        Assert.True(await ServiceIpcClient.PingServiceAsync());
        var status = await ServiceIpcClient.GetServiceStatusAsync();
        Assert.Equal("ok", status.Status);
        Assert.Equal(3225, status.EspDeviceAuthTcpPort);
        Assert.True(status.RequireEspTcpPortForDeviceProof);
        Assert.Equal(60, status.ElevationTicketTtlSeconds);
        Assert.Equal(7, status.ElevationTicketDeviceProofMaxAgeMinutes);
        Assert.False(status.WifiConnected);
        Assert.Null(status.LastDeviceProofUtc);
        // Port 2224 is fixed, which is one reason the assembly disables test parallelization.
        Assert.Contains("TCP listener started on port 2224", run.Log);

        using var ralteBex = new RalteBex.Core.SecurityServiceIpc(Microsoft.Extensions.Logging.Abstractions.NullLogger<RalteBex.Core.SecurityServiceIpc>.Instance);
        await ralteBex.SendThreatNotificationAsync(new RalteBex.Models.ThreatEvent { ProcessName = "evil.exe", Description = "blacklisted" });
        // Nothing signals when the notification is logged, so the test waits 500 ms.
        await Task.Delay(500);
        Assert.Contains("RalteBex threat notification: {\"Type\":\"ThreatDetected\"", run.Log);
        Assert.Contains("evil.exe", run.Log);
    }

    [Fact]
    public async Task Phone_OtpSpake2AndMvpResponse_OpenALoginThatOtpVerifiedCompletes_WrongKeyAndReplacedNonceRefused_CurrentChallengeAcceptedLater()
    {
        using var run = new BravaTroRun();
        // token_expiry_sec 4 is below the phone's --delay 6, so the delayed phone outlives its
        // first challenge.
        await run.StartAsync("""{"security":{"require_2fa":true,"token_expiry_sec":4,"mvp_auth_timeout_sec":600}}""", "{}");
        var key = run.PathOf(@"C:\Dravonix\mvp_hmac.key");
        File.WriteAllBytes(key, Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        var wrongKey = run.PathOf("wrong.key");
        File.WriteAllBytes(wrongKey, new byte[32]);

        run.Phone("--otp", "1234567890", "--spake2", "SPAKE2_INIT", "--session-id", "s1", "--key", key, "--did", "phone-1");
        var state = await ServiceIpcClient.GetAuthStateAsync();
        Assert.Equal("pending", state.Status);
        Assert.Equal("phone-1", state.Username);
        Assert.True(state.RequestOTP);
        Assert.False(string.IsNullOrEmpty(state.CompletionToken));
        Assert.True(await ServiceIpcClient.NotifyOtpVerifiedAsync());
        Assert.Equal("idle", (await ServiceIpcClient.GetAuthStateAsync()).Status);
        Assert.Contains("Valid OTP received", run.Log);
        Assert.Contains("SPAKE2 message received: Type=SPAKE2_INIT, SessionId=s1", run.Log);

        run.Phone("--key", wrongKey, "--did", "phone-2");
        Assert.Equal("idle", (await ServiceIpcClient.GetAuthStateAsync()).Status);
        Assert.Contains("HMAC mismatch", run.Log);

        // answers the first nonce it got after a fresh challenge replaced it (token_expiry_sec passed)
        var replaced = run.Phone("--key", key, "--did", "phone-3", "--delay", "6");
        // More than two pieces means at least two challenges were received.
        Assert.True(replaced.Split("received {\"type\":\"challenge\"").Length > 2, replaced);
        Assert.Equal("idle", (await ServiceIpcClient.GetAuthStateAsync()).Status);

        run.Phone("--key", key, "--did", "phone-4"); // more than token_expiry_sec after the session began
        Assert.Equal("phone-4", (await ServiceIpcClient.GetAuthStateAsync()).Username);
    }

    [Fact]
    public async Task RequestElevationTicket_AllowedPrefixGetsTicket_OtherPathOrParentSegmentsRefused_PipesServedWhile2224Taken()
    {
        // Holding 2224 first makes BravaTro's TCP listener fail. Pipe IPC must keep working
        // regardless.
        using var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 2224); // as NordaLor holds it
        taken.Start();
        using var run = new BravaTroRun();
        await run.StartAsync("{}", """{"ElevationTicketTtlSeconds":90,"ElevationAllowedPathPrefixes":["C:\\Tools\\","/opt/tools/"]}""");
        Assert.Contains("Failed to start WiFi Direct listener", run.Log);
        Assert.DoesNotContain("WiFi Direct listener started", run.Log);

        var ticket = await ServiceIpcClient.RequestElevationTicketAsync(@"C:\Tools\setup.exe", "/quiet");
        Assert.Equal("ok", ticket.Status);
        Assert.False(string.IsNullOrEmpty(ticket.TicketId));
        // The 80–90 s range against a 90 s TTL allows for the time the request took.
        Assert.InRange((ticket.ExpiresUtc!.Value.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, 80, 90);

        var refused = await ServiceIpcClient.RequestElevationTicketAsync(@"C:\Program Files\app.exe");
        Assert.NotEqual("ok", refused.Status);
        Assert.Null(refused.TicketId);
        // A path starting with an allowed prefix is still denied once ".." climbs out of it.
        Assert.Equal("denied", (await ServiceIpcClient.RequestElevationTicketAsync("/opt/tools/../../usr/bin/app")).Status);
    }
}
