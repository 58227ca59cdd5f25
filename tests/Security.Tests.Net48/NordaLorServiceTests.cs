using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NordaLor;
using Xunit;

namespace Security.Tests.Net48;

/// <summary>NordaLor with the phone (stubs/cassiopeia.py), BravaTro, the OTP server (stubs/sirius_q.py) and the credential provider (stubs/credential_provider.py).</summary>
public sealed class NordaLorServiceTests : IDisposable
{
    private static readonly string Repo = FindRepo();
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nordalor8-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string oldCwd = Environment.CurrentDirectory;
    private readonly List<Process> processes = new();
    private readonly StringBuilder output = new();
    private Form form;

    public NordaLorServiceTests() => Environment.CurrentDirectory = dir; // the programs' C:\... files land here

    [Fact]
    public void WifiDirectOtp_MatchingHashVerifiedWithServer_WrongOneRefused_EachLinkReadAndClosedApart_TakenPortFails()
    {
        Sirius();
        StartForm(() => new Form1());
        Click("buttonGenerate");
        WaitFor(() => Count("OTP verification successful on server") == 1);
        Phone("--otp", Text("textBoxOTP"));
        WaitFor(() => Count("OTP verification successful on server") == 2);
        Assert.Contains("✓ Hash matched! WiFi Direct authentication successful.", Log);

        Phone("--otp", Text("textBoxOTP") == "1234567890" ? "1234567891" : "1234567890");
        WaitFor(() => Log.Contains("❌ WiFi Direct authentication failed: Hash does not match server PublicKey."));
        Assert.Equal(2, Count("OTP verification successful on server"));

        // a phone link that stays open while a second one comes: each is read, and closed, on its own
        void Send(TcpClient link) => link.GetStream().Write(Encoding.UTF8.GetBytes($"OTP:{Text("textBoxOTP")}\n"), 0, 15);
        using var first = new TcpClient("127.0.0.1", 2224) { ReceiveTimeout = 10000 };
        WaitFor(() => Count("WiFi Direct TCP connection established") == 3);
        using var second = new TcpClient("127.0.0.1", 2224);
        WaitFor(() => Count("WiFi Direct TCP connection established") == 4);
        Send(first);
        WaitFor(() => Count("OTP verification successful on server") == 3);
        Send(first);
        WaitFor(() => Count("OTP verification successful on server") == 4);
        first.Client.Shutdown(SocketShutdown.Send);
        Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1)); // NordaLor closes the first link, not the second
        Send(second);
        WaitFor(() => Count("OTP verification successful on server") == 5);

        // a second listener on the port this one holds reports that it failed to start
        Assert.False(On(() => { using var other = new WifiDirectManager(); return other.StartListeningAsync().Result; }));
    }

    [Fact]
    public void Spake2_InitAnswered_ServerSuccessNotifiesBravaTroAndCredentialProvider()
    {
        if (Environment.GetEnvironmentVariable("NORDALOR_NETNS") == null)
        {
            // BravaTro here (its 2224 beside NordaLor's is taken), NordaLor in a network namespace of its own with a p2p0 link.
            BravaTro(require2Fa: false);
            Phone("--key", @"C:\Dravonix\mvp_hmac.key", "--did", "phone-bob");
            Assert.Equal("pending", ServiceIpcClient.GetAuthStateAsync().Result.Status);
            string project = Path.Combine(Repo, "tests", "Security.Tests.Net48", "Security.Tests.Net48.csproj");
            string inner = Run("unshare", "--net --mount --propagation private sh -c \"mount -t sysfs sysfs /sys && ip link set lo up" +
                " && ip link add p2p0 type veth peer name p2p1 && ip addr add 192.168.49.1/24 dev p2p0 && ip link set p2p0 up && ip link set p2p1 up" +
                $" && NORDALOR_NETNS=1 dotnet test '{project}' --no-build --filter FullyQualifiedName~{nameof(Spake2_InitAnswered_ServerSuccessNotifiesBravaTroAndCredentialProvider)}\"");
            Assert.Contains("Passed!", inner);
            WaitFor(() => Output.Contains("Login for phone-bob completed (OTP verified)."));
            Assert.Equal("idle", ServiceIpcClient.GetAuthStateAsync().Result.Status);
            return;
        }

        Sirius();
        StartForm(() => new Form1());
        WaitFor(() => Log.Contains("WiFi Direct connection detected: p2p0 (192.168.49.1)"));
        using var app = new TcpClient("127.0.0.1", 2223); // the phone app's own link to the OTP server opens the session
        var appStream = app.GetStream();
        var line = Encoding.UTF8.GetBytes("{\"Command\":\"StartSPAKE2\",\"UserId\":\"testUser\"}\n");
        appStream.Write(line, 0, line.Length);
        string sessionId = Regex.Match(new StreamReader(appStream).ReadLine(), "\"SessionId\": \"(\\w+)\"").Groups[1].Value;
        WaitFor(() => Log.Contains("SPAKE2 server public value received"));

        string phone = Phone("--spake2", "SPAKE2_INIT", "--session-id", sessionId, "--wait", "3");
        Assert.Contains($"received {{\"Type\":\"SPAKE2_RESPONSE\",\"PublicValue\":", phone);
        WaitFor(() => Log.Contains("SPAKE2 verification successful on server"));
        WaitFor(() => Log.Contains("✓ OTP verification notified to BravaTro (SPAKE2)"));
        Assert.Contains("✓ 2FA completion signaled to Credential Provider (SPAKE2)", Log);
    }

    [Fact]
    public void CredentialProvider_RequestOtpTriggersGeneration_ErrorWhenDisconnected()
    {
        var server = Sirius();
        StartForm(() => new Form1());
        Assert.Equal("{\"Status\":\"ok\",\"ErrorMessage\":\"OTP generation triggered\"}", Run("python3", Stub("credential_provider.py") + " alice CORP").Trim());
        WaitFor(() => Regex.IsMatch(Text("textBoxOTP"), "^[0-9]{10}$"));
        Assert.Contains("🔐 OTP request from Credential Provider: CORP\\alice", Log);

        server.Kill();
        WaitFor(() => Log.Contains("Disconnected from server"));
        Assert.Equal("{\"Status\":\"error\",\"ErrorMessage\":\"Not connected to server\"}", Run("python3", Stub("credential_provider.py") + " bob CORP").Trim());
    }

    [Fact]
    public void TwoFactorPolling_PendingLoginRequestsOtp_VerifiedOtpCompletesIt()
    {
        BravaTro(require2Fa: true);
        Sirius();
        StartForm(() => new Form1());
        Phone("--key", @"C:\Dravonix\mvp_hmac.key", "--did", "phone-alice");
        WaitFor(() => Log.Contains("2FA: Pending login for \\phone-alice, requesting OTP"));
        WaitFor(() => Output.Contains("Login for phone-alice completed (OTP verified)."));
        WaitFor(() => Log.Contains("2FA: Pending login for phone-alice ended (idle)"));
        Assert.Equal(1, Count("2FA: OTP Generate request sent to server"));
    }

    [Fact]
    public void Elevation_ShowsServiceStatus_TicketForAllowedPath_RunStartsBroker()
    {
        string brokerLog = Path.Combine(AppContext.BaseDirectory, "DravonixElevationBroker.log");
        File.Delete(brokerLog);
        StartForm(() => new ElevationApprovalForm());
        WaitFor(() => Text("_statusLabel").StartsWith("BravaTro: not reachable."), 30);

        BravaTro(require2Fa: true);
        WaitFor(() => Text("_statusLabel").Contains("BravaTro: OK"), 30);
        On(() => Field<TextBox>("_pathBox").Text = @"C:\Dravonix\setup.exe");
        On(() => Field<TextBox>("_argsBox").Text = "/quiet");
        Click("_requestTicketBtn");
        WaitFor(() => On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")?.Text) == "Dravonix Elevation Approval");
        On(() => { Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "MessageBoxForm").Close(); return 0; });
        string ticket = Text("_ticketBox");
        Assert.Matches("^[0-9a-f]{32}$", ticket);
        Assert.Contains($"Elevation ticket {ticket} issued for C:\\Dravonix\\setup.exe /quiet", Output);

        Click("_runBrokerBtn");
        WaitFor(() => File.Exists(brokerLog) && File.ReadAllText(brokerLog).Contains($"ticket={ticket} "));
        Assert.EndsWith(" args=/quiet", File.ReadAllText(brokerLog).Trim());
    }

    private Process Sirius()
    {
        var p = Start("python3", Stub("sirius_q.py") + " --port 2223");
        WaitFor(() => Output.Contains("Sirius_Q stand-in listening"));
        return p;
    }

    private void BravaTro(bool require2Fa)
    {
        Directory.CreateDirectory(@"C:\Dravonix\Logs");
        File.WriteAllBytes(@"C:\Dravonix\mvp_hmac.key", Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
        File.WriteAllText(@"C:\Dravonix\setting.json", "{\"security\":{\"require_2fa\":" + (require2Fa ? "true" : "false") + "}}");
        Start("dotnet", $"\"{Path.Combine(Repo, "src", "BravaTro", "bin", "Debug", "net10.0", "BravaTro.dll")}\"");
        WaitFor(() => Output.Contains("MVP session started"), 30);
    }

    private string Phone(params string[] args) => Run("python3", Stub("cassiopeia.py") + " phone --wait 2 " + string.Join(" ", args.Select(a => $"'{a}'")));

    private static string Stub(string name) => $"\"{Path.Combine(Repo, "stubs", name)}\"";

    private Process Start(string file, string args)
    {
        var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true } };
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        processes.Add(p);
        return p;
    }

    private static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    private void StartForm(Func<Form> create)
    {
        form = UiThread.Open(create);
        if (form is Form1) WaitFor(() => Log.Contains("Form loaded successfully"), 60);
    }

    private T Field<T>(string name) => (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    private T On<T>(Func<T> f) => (T)form.Invoke(f);
    private string Text(string control) => On(() => Field<Control>(control).Text);
    private void Click(string button) => form.Invoke(new Action(() => Field<Button>(button).PerformClick()));
    private string Log => Text("txtOutput");
    private int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
    private string Output { get { lock (output) return output.ToString(); } }

    private static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Thread.Sleep(100);
        }
    }

    private static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Security.sln"))) d = d.Parent;
        return d.FullName;
    }

    public void Dispose()
    {
        if (form != null)
            UiThread.Close(form);
        foreach (var p in processes.Where(p => !p.HasExited))
        {
            p.Kill();
            p.WaitForExit();
        }
        Environment.CurrentDirectory = oldCwd;
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
