using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using TellaLin;
using Xunit;

namespace Security.Tests;

/// <summary>The real RalteBex service (built by the solution), run in a folder of its own; TellaLin reads its log from there.</summary>
public sealed class RalteBexForTellaLin : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "tellalin-" + Guid.NewGuid().ToString("N"));
    public string Blacklisted => Path.Combine(Dir, "raltebexevil"); // a copy of sleep under a blacklisted name
    public string ConfigText => File.ReadAllText(Path.Combine(Dir, @"C:\Dravonix\Security\config.json"));
    private readonly Process _service;
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    public RalteBexForTellaLin()
    {
        Directory.CreateDirectory(Dir);
        // Written before the service starts. dotnet and mono are excluded and allowed so the test
        // host is not flagged.
        File.WriteAllText(Path.Combine(Dir, @"C:\Dravonix\Security\config.json"),
            "{ \"ProtectedProcesses\": [\"sleep\"], \"BlacklistedProcesses\": [\"raltebexevil\"], \"MonitoringIntervalMs\": 500,"
            + " \"MemoryProtectionExcludedProcesses\": [\"dotnet\", \"mono\", \"mono-sgen\"], \"AllowedThreatProcesses\": [\"dotnet\", \"mono\", \"mono-sgen\"] }");
        File.Copy("/bin/sleep", Blacklisted);
        // Made executable so it can be started as a process.
        TellaLinTests.Run("chmod", $"+x \"{Blacklisted}\"").WaitForExit();
        // Without the trailing slash, Parent is the configuration folder rather than net48 itself.
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')); // tests/Security.Tests.Net48/bin/<Configuration>/net48
        // net48 → configuration → bin → Security.Tests.Net48 → tests → repository root.
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // Uses the same configuration name as this test build.
        var ralteBex = Path.Combine(root, "src", "RalteBex", "bin", bin.Parent.Name, "net10.0", "RalteBex.dll");
        _service = Process.Start(new ProcessStartInfo("dotnet", $"\"{ralteBex}\"")
        {
            WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true
        })!;
        // Redirected output is drained so a full pipe cannot block the service.
        _service.OutputDataReceived += delegate { };
        _service.BeginOutputReadLine();
        // TellaLin and ReadShared use relative C:\ names, which resolve in Dir. Dispose restores
        // the directory.
        Environment.CurrentDirectory = Dir;
        TellaLinTests.Until(() => File.Exists(@"C:\Dravonix\Logs\RalteBex.log")
                                  && ReadShared(@"C:\Dravonix\Logs\RalteBex.log").Contains("Waiting for IPC client connection"), 60);
    }

    public static string ReadShared(string path)
    {
        // ReadWrite sharing, because the service keeps its log open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        // Thrown when the process has already exited.
        try { _service.Kill(); _service.WaitForExit(); } catch (InvalidOperationException) { }
    }
}

/// <summary>
/// One service is shared by all tests in this class.
/// </summary>
public class TellaLinTests : IClassFixture<RalteBexForTellaLin>
{
    private readonly RalteBexForTellaLin _service;

    public TellaLinTests(RalteBexForTellaLin service) => _service = service;

    [Fact]
    public void Dashboard_ShowsStatusProtectedProcessesAndLog()
    {
        using var sleeper = Run("sleep");
        using var window = new Dashboard();
        try
        {
            Until(() => window.Read(f => Field<Label>(f, "_statusLabel").Text).Contains("보안 레벨: NORMAL"), 30);
            var status = window.Read(f => Field<Label>(f, "_statusLabel").Text);
            Assert.Contains("상태: Active", status);
            // At least one protected process must be counted.
            Assert.Matches(@"보호 프로세스: [1-9]\d*", status);
            Until(() => window.Read(f => Field<ListView>(f, "_processListView").Items.Cast<ListViewItem>()
                .Any(i => i.Text == sleeper.Id.ToString() && i.SubItems[1].Text == "sleep")), 30);
            Until(() => window.Read(f => Field<TextBox>(f, "_logTextBox").Text).Contains("All security components initialized"), 30);
        }
        finally
        {
            sleeper.Kill();
        }
    }

    [Fact]
    public void ThreatPrompt_YesKillsTheProcess_NoAllowsItAndSavesTheConfig()
    {
        using var window = new Dashboard();
        Until(() => window.Read(f => Field<Label>(f, "_statusLabel").Text).Contains("상태: Active"), 30);

        using var blocked = Run(_service.Blacklisted);
        // Other prompts that show up first are answered No.
        window.Answer(blocked.Id, "Yes");
        Assert.True(blocked.WaitForExit(15000));
        // Yes must record the kill as an UnauthorizedProcess row naming the PID.
        Assert.Contains(window.Read(f => Field<ListView>(f, "_threatListView").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[3].Text).ToList()),
            row => row == $"UnauthorizedProcess raltebexevil ({blocked.Id})");

        using var allowed = Run(_service.Blacklisted);
        try
        {
            window.Answer(allowed.Id, "No");
            // No must add the name to AllowedThreatProcesses and leave the process running.
            Until(() => JsonDocument.Parse(_service.ConfigText).RootElement.GetProperty("AllowedThreatProcesses").EnumerateArray().Any(e => e.GetString() == "raltebexevil"), 15);
            Assert.False(allowed.HasExited);
        }
        finally
        {
            allowed.Kill();
        }
    }

    /// <summary>
    /// The default argument makes sleep run for 60 s.
    /// </summary>
    public static Process Run(string file, string arguments = "60") =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;

    public static void Until(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(200);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
}

public class TellaLinWithoutServiceTests
{
    [Fact]
    public void Dashboard_WithoutService_ShowsItIsNotConnected_ThenConnectsOnceWhenItStarts()
    {
        using var window = new Dashboard();
        // Five seconds with no service running, so the not-connected state has settled.
        Thread.Sleep(5000);
        Assert.Equal("연결 중...", window.Read(f => TellaLinTests.Field<Label>(f, "_statusLabel").Text));
        Assert.False(window.Read(f => TellaLinTests.Field<TellaLin.Services.SecurityServiceClient>(f, "_securityClient").IsConnected()));
        Assert.Equal(0, window.Read(f => TellaLinTests.Field<ListView>(f, "_processListView").Items.Count));

        using var service = new RalteBexForTellaLin(); // the start retries and the timer's requests meanwhile make one connection
        TellaLinTests.Until(() => window.Read(f => TellaLinTests.Field<Label>(f, "_statusLabel").Text).Contains("상태: Active"), 30);
        // Leaves time for a second connection to show up in the log before counting.
        Thread.Sleep(3000);
        var log = RalteBexForTellaLin.ReadShared(@"C:\Dravonix\Logs\RalteBex.log");
        Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(log, "IPC client connected successfully").Count);
    }
}

/// <summary>TellaLin's MainForm on a UI thread of its own, as Program.Main runs it.</summary>
public sealed class Dashboard : IDisposable
{
    private readonly MainForm _form;
    private readonly Thread _ui;

    public Dashboard()
    {
        MainForm? form = null;
        var shown = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            // The form gets its own STA thread and message loop, as in the program itself.
            Security.Tests.Net48.UiThread.OwnContinuationsHere();
            form = new MainForm();
            form.Shown += delegate { shown.Set(); };
            Application.Run(form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        // Fails if the form is not shown within 30 s.
        Assert.True(shown.Wait(30000));
        _form = form!;
    }

    /// <summary>
    /// Runs read on the form's UI thread and returns its result.
    /// </summary>
    public T Read<T>(Func<MainForm, T> read) => (T)_form.Invoke(new Func<T>(() => read(_form)));

    /// <summary>Answers the 보안 위협 탐지 prompt for <paramref name="processId"/> (other prompts: No).</summary>
    public void Answer(int processId, string button)
    {
        TellaLinTests.Until(() =>
        {
            // Only prompts with this exact title are answered.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form && f.Text == "보안 위협 탐지");
            if (box == null)
                return false;
            // Matches the prompt by the "(PID: n)" text in its message.
            var ours = TellaLinTests.Field<string>(box, "msgbox_text").Contains($"(PID: {processId})");
            var buttons = TellaLinTests.Field<Button[]>(box, "buttons");
            box.Invoke(new Action(() => buttons.First(b => b.Text == (ours ? button : "No")).PerformClick()));
            // Keeps polling until this process's prompt has been answered.
            return ours;
        }, 30);
    }

    public void Dispose()
    {
        // Up to 60 rounds of 500 ms, about 30 s in all.
        for (var i = 0; i < 60 && _ui.IsAlive; i++) // a prompt still open keeps the window open: answer it No
        {
            try
            {
                foreach (var open in Application.OpenForms.Cast<Form>().ToList())
                    open.BeginInvoke(new Action(() => { if (open == _form) open.Close(); else open.DialogResult = DialogResult.No; }));
            }
            catch (InvalidOperationException)
            {
            }

            _ui.Join(500);
        }
    }
}
