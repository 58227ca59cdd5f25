using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using NordaLor;
using Xunit;

namespace Security.Tests.Net48;

/// <summary>NordaLor's window driven through its own buttons, against stubs/sirius_q.py, stubs/sc.exe and stubs/netsh.exe.</summary>
public sealed class NordaLorTests : IDisposable
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so Repo is already set
    /// when PATH is built from it.
    /// </summary>
    private static readonly string Repo = FindRepo();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh state folder.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nordalor-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly StringBuilder serverLog = new();
    private Process server;
    private Form1 form;

    static NordaLorTests()
    {
        // The stubs folder goes first on PATH, so sc.exe and netsh.exe resolve to the stubs before
        // any other copy.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Keeps the HKLM values the Windows Update test writes in a temp folder.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "nordalor-test-registry"));
        // The program's C:\... log/config names are relative here, and its timers log on after a form closes.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nordalor-test-cwd")).FullName;
    }

    public NordaLorTests()
    {
        // A process-wide variable. It points the stubs at this test's folder, which holds only
        // because tests of one class run one at a time.
        Environment.SetEnvironmentVariable("STUB_STATE_DIR", dir);
        // The server must be listening before Start, since the form connects as it loads.
        StartServer();
    }

    [Fact]
    public void Start_OpensConnectsAndHeartbeats()
    {
        Start();
        Assert.Equal("TCP: Connected, NFC: Disconnected", On(() => Field<Label>("labelConnection").Text));
        WaitFor(() => Log.Contains("Heartbeat response received (Alive)"));
        Assert.Contains("\"Command\":\"Heartbeat\",\"UserId\":\"testUser\"", ServerLog);
    }

    [Fact]
    public void GenOtp_DecryptsPlotsAndAutoVerifies_WrongKeyDoesNotDecrypt()
    {
        Start();
        Click("buttonGenerate");
        // Wait for ten digits. A partly filled box would fail the containment check below.
        WaitFor(() => Regex.IsMatch(Text("textBoxOTP"), "^[0-9]{10}$"));
        string otp = Text("textBoxOTP");
        Assert.Contains(otp, On(() => Field<OtpManager>("otpManager").GetOtps()));
        WaitFor(() => Log.Contains("OTP verification successful on server"));
        Assert.Contains($"\"Otp\":\"{otp}\"", ServerLog); // the auto-Verify request the stand-in checked

        On(() => Field<TextBox>("textBoxEncKey").Text = "1234567890");
        Click("buttonGenerate");
        // a wrong key's AES-CBC output still has valid padding now and then: then the OTP is garbage, not 10 digits
        WaitFor(() => Log.Contains("OTP decryption failed") || Log.Contains("Invalid OTP format"));
        // A failed decryption leaves the previous OTP in the box.
        Assert.Equal(otp, Text("textBoxOTP"));
    }

    [Fact]
    public void Verify_SucceedsForLatestOtp_BlockedForStaleOtpOrOutsideWindow()
    {
        Start();
        Click("buttonGenerate");
        WaitFor(() => Count("OTP verification successful on server") == 1);
        Click("buttonVerify");
        WaitFor(() => Count("OTP verification successful on server") == 2);
        Click("buttonGenerate"); // the next OTP's auto-Verify is still accepted after a manual Verify
        WaitFor(() => Count("OTP verification successful on server") == 3);
        string latest = Text("textBoxOTP");

        // Whichever value is picked is never equal to latest, so the stale-OTP path is hit.
        On(() => Field<TextBox>("textBoxOTP").Text = latest == "1111111111" ? "2222222222" : "1111111111");
        Click("buttonVerify");
        WaitFor(() => Log.Contains("Verification blocked: OTP does not match the latest server OTP."));

        On(() => Field<TextBox>("textBoxOTP").Text = latest);
        // Moving the last authentication two minutes back makes the expired-window branch run.
        Do(() => typeof(Form1).GetField("lastNfcAuthAt", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, DateTime.Now.AddMinutes(-2)));
        Click("buttonVerify");
        WaitFor(() => Log.Contains("Verification blocked: Authentication time window expired."));
        // Neither blocked attempt reached the server, so the success count stays at 3.
        Assert.Equal(3, Count("OTP verification successful on server"));
    }

    [Fact]
    public void TenOtps_PlotsTen_ClearEmptiesEverything()
    {
        Start();
        Click("buttonGenerate");
        WaitFor(() => Text("textBoxOTP").Length == 10);
        Click("buttonFetch10OTPs");
        // Done once ten are stored and the last one is the OTP on screen.
        WaitFor(() => On(() => Field<OtpManager>("otpManager").Count == 10 && Field<OtpManager>("otpManager")[9] == Text("textBoxOTP")), 30);
        // 11 = one Generate click + ten fetches. The server logs with a space after the colon,
        // unlike the request text matched elsewhere.
        Assert.Equal(11, Regex.Matches(ServerLog, "\"Command\": \"Generate\"").Count);

        Click("buttonClear");
        WaitFor(() => On(() => Field<OtpManager>("otpManager").Count) == 0);
        Assert.Equal("", Text("textBoxOTP"));
        // Clear also empties the output log.
        Assert.DoesNotContain("Fetching 10 OTPs", Log);
        Assert.Null(On(() => typeof(Form1).GetField("lastNfcAuthAt", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)));
        Assert.Equal("00:00", On(() => Field<Label>("labelAuthTimer").Text));
    }

    [Fact]
    public void ConnectButton_TogglesConnection_ReportsMissingServer()
    {
        Start();
        Click("buttonConnect");
        WaitFor(() => Text("buttonConnect") == "재접속");
        Assert.Equal("Disconnected", On(() => Field<Label>("labelConnection").Text));
        // Reconnecting before the old receive loop exits would leave two loops on one form.
        WaitFor(() => Log.Contains("Exiting ReceiveServerOtp")); // the old receive loop is done, as at a user's pace
        Click("buttonConnect");
        WaitFor(() => Text("buttonConnect") == "연결 끊기");
        Assert.Equal("TCP: Connected, NFC: Disconnected", On(() => Field<Label>("labelConnection").Text));

        Click("buttonConnect");
        WaitFor(() => Text("buttonConnect") == "재접속");
        StopServer();
        Click("buttonConnect");
        // With the server stopped, one click gives three connect attempts, each logging a socket
        // error.
        WaitFor(() => Regex.Matches(Log, "Socket error connecting to 127.0.0.1:2223").Count == 3, 20);
        Assert.Equal("재접속", Text("buttonConnect"));
        Assert.Equal("Disconnected", On(() => Field<Label>("labelConnection").Text));
    }

    [Fact]
    public void RegUnreg_WindowsUpdate_ActivateAp()
    {
        // Reg looks beside the program: NordaLor.exe itself, clicked with xdotool, finds the build's BravaTro.exe there
        string[] windowsBefore = Windows("NordaLor"), boxes = Windows("Success"); // windows earlier tests left are not this one's
        // Run as its own mono process so the program looks for BravaTro.exe beside NordaLor.exe.
        var nordaLor = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "NordaLor.exe")}\"") { UseShellExecute = false, WorkingDirectory = dir });
        // On Linux "C:\Dravonix\Logs\NordaLorLog.txt" is not rooted, so it becomes a single file
        // name inside dir.
        string nordaLorLog = Path.Combine(dir, @"C:\Dravonix\Logs\NordaLorLog.txt"), bravaTroLog = Path.Combine(dir, @"C:\Dravonix\Logs\BravaTro.log");
        try
        {
            WaitFor(() => File.Exists(nordaLorLog) && File.ReadAllText(nordaLorLog).Contains("Form loaded successfully"), 60);
            string window = NewWindow("NordaLor", windowsBefore);
            // Coordinates are relative to the NordaLor window.
            Run("xdotool", $"mousemove --window {window} 247 413 click 1"); // Reg
            // The first box is added to the seen list so the Unreg step cannot pick it again.
            boxes = CloseSuccessBox(boxes);
            Assert.Contains("STATE              : 4  RUNNING", Run("sc.exe", "query BravaTro"));
            WaitFor(() => File.Exists(bravaTroLog) && File.ReadAllText(bravaTroLog).Contains("BravaTro starting."), 30);
            Run("xdotool", $"mousemove --window {window} 342 413 click 1"); // Unreg
            CloseSuccessBox(boxes);
            Assert.Contains("does not exist", Run("sc.exe", "query BravaTro"));
            WaitFor(() => File.ReadAllText(bravaTroLog).Contains("WiFi Direct listener stopped."));
        }
        finally
        {
            // Stopped even when an assert failed, so BravaTro does not outlive the test.
            Run("sc.exe", "stop BravaTro");
            nordaLor.Kill();
            nordaLor.WaitForExit();
        }

        Start();

        const string au = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        On(() => Field<RadioButton>("radioButtonUpdateOff").Checked = true);
        Click("buttonApplyUpdate");
        WaitFor(() => Log.Contains("Windows Update 상태: 미사용"));
        // Choosing Off must write NoAutoUpdate = 1.
        using (var key = Registry.LocalMachine.OpenSubKey(au))
            Assert.Equal(1, key.GetValue("NoAutoUpdate"));
        // Reset to 0, then run the status check directly so the radio buttons follow the registry.
        using (var key = Registry.LocalMachine.CreateSubKey(au))
            key.SetValue("NoAutoUpdate", 0, RegistryValueKind.DWord);
        // Invoke returns the method's Task without awaiting it; the WaitFor below waits for the
        // result.
        On(() => typeof(Form1).GetMethod("CheckAndUpdateWindowsUpdateStatusAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null));
        WaitFor(() => On(() => Field<RadioButton>("radioButtonUpdateOn").Checked && !Field<RadioButton>("radioButtonUpdateOff").Checked));

        Click("buttonActivateAP");
        WaitFor(() => Log.Contains("AP(호스트된 네트워크) 활성화됨"));
        Assert.Contains("Status                 : Started", Run("netsh.exe", "wlan show hostednetwork"));
    }

    private void StartServer()
    {
        server = new Process
        {
            StartInfo = new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(Repo, "stubs", "sirius_q.py")}\" --port 2223")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }
        };
        // Output arrives on another thread while tests read ServerLog, so both sides lock the same
        // builder.
        server.OutputDataReceived += (_, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
        server.Start();
        server.BeginOutputReadLine();
        // The form must not connect before the server is listening.
        WaitFor(() => ServerLog.Contains("listening"));
    }

    private void StopServer()
    {
        // Guarded because the connect test stops the server and Dispose stops it again.
        if (server != null && !server.HasExited)
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    private void Start()
    {
        form = UiThread.Open(() => new Form1());
        WaitFor(() => Log.Contains("Form loaded successfully"), 60);
    }

    /// <summary>Presses Return in the new "Success" box; returns the boxes seen so far.</summary>
    private static string[] CloseSuccessBox(string[] before)
    {
        string box = NewWindow("Success", before);
        Run("xdotool", $"key --window {box} Return");
        return before.Append(box).ToArray();
    }

    /// <summary>
    /// The ^ and $ anchors match only titles that are exactly name.
    /// </summary>
    private static string[] Windows(string name) => Run("xdotool", $"search --onlyvisible --name ^{name}$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

    private static string NewWindow(string name, string[] before)
    {
        string window = null;
        // Returns the first matching window not listed in before, waiting up to 30 s.
        WaitFor(() => (window = Windows(name).Except(before).FirstOrDefault()) != null, 30);
        return window;
    }

    private static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading to the end before waiting keeps a full output pipe from blocking the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Reads a private field by reflection. Controls must be touched only on the UI thread, via On
    /// or Do.
    /// </summary>
    private T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    private T On<T>(Func<T> f) => (T)form.Invoke(f);
    private string Text(string control) => On(() => Field<Control>(control).Text);
    private void Do(Action a) => form.Invoke(a);
    private void Click(string button) => Do(() => Field<Button>(button).PerformClick());
    private string Log => Text("txtOutput");
    /// <summary>
    /// Escaped so dots and parentheses in the text match literally.
    /// </summary>
    private int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
    private string ServerLog { get { lock (serverLog) return serverLog.ToString(); } }

    private static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is tried at least once before the deadline can fail the test.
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
        try
        {
            if (form != null)
            {
                Do(Field<System.Windows.Forms.Timer>("authTimer").Stop); // not among the form's components, it would tick on
                UiThread.Close(form);
            }
        }
        finally
        {
            StopServer();
            // A file still held open must not fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
