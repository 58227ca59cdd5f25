using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DravonixVhd.Shared.Crypto;
using Xunit;

namespace Security.Tests;

/// <summary>
/// DravonixVhd.Client jobs from the program's own start (CLI in a pty, windows in this process, or the exe with the
/// ESP32 pty device when the serial port is opened), against stubs/ (pwsh storage/BitLocker stand-ins, ESP32 device).
/// </summary>
public sealed class VhdClientTests : IDisposable
{
    static readonly string AppDir = AppContext.BaseDirectory;
    static readonly string Exe = Path.Combine(AppDir, "DravonixVhd.Client.exe");
    static readonly string Stubs = Path.Combine(RepoRoot(AppDir), "stubs");
    readonly string _dir = Path.Combine(Path.GetTempPath(), "vhdclient-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The port name is derived from the process id, so test runs on one host use different pty
    /// paths. For example, pid 12345 gives 12345 % 900 = 645, so the port is /dev/ttyUSB745.
    /// </summary>
    readonly string _port = "/dev/ttyUSB" + (100 + Process.GetCurrentProcess().Id % 900);
    readonly List<Process> _started = new();
    int _logCursor;

    public VhdClientTests()
    {
        Directory.CreateDirectory(_dir);
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // The constructor runs for every test. The check keeps PATH from growing by one stubs
        // entry per test. Prepending makes stub commands shadow real ones of the same name.
        if (!path.StartsWith(Path.Combine(Stubs, "path")))
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "path") + ":" + path);
        Environment.SetEnvironmentVariable("DRAVONIX_STANDIN_DISKS", Path.Combine(_dir, "disks.json"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir); // the stored master password cache
        // appsettings.json lives in AppDir, which all tests share. Each test rewrites it with its
        // own temp paths, and Dispose writes it back.
        WriteSettings(10);
    }

    string Vhd => Path.Combine(_dir, "secure.vhd");
    string KeyFile => Path.Combine(_dir, "master.key");

    static string RepoRoot(string dir) => File.Exists(Path.Combine(dir, "Security.sln")) ? dir : RepoRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    void WriteSettings(int autoLockMinutes, string? port = null) => File.WriteAllText(Path.Combine(AppDir, "appsettings.json"),
        $$"""{ "DravonixVhd": { "VhdPath": "{{Vhd}}", "DriveLetter": "F", "Esp32SerialPort": "{{port ?? _port}}", "Esp32BaudRate": 115200, "MasterKeyFile": "{{KeyFile}}", "AutoLockIdleMinutes": {{autoLockMinutes}}, "LogDirectory": "{{_dir}}/logs" } }""");

    Process Start(string file, string args, Action<ProcessStartInfo>? setup = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir };
        setup?.Invoke(psi);
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    /// <summary>Runs the CLI; typed lines go in through a pty (`script`) at each password prompt, as a user types them.</summary>
    (int Code, string Output) Cli(string args, params string[] typed)
    {
        // With no typed input the exe runs directly. Otherwise `script` runs it on a pty: -q is
        // quiet, -e returns the child's exit code, -c gives the command, and /dev/null discards
        // the typescript.
        var p = typed.Length == 0 ? Start("mono", $"\"{Exe}\" {args}") : Start("script", $"-qec \"mono '{Exe}' {args}\" /dev/null");
        // stderr and stdout drain concurrently, so neither pipe fills and blocks the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        var reader = Task.Run(() =>
        {
            var buffer = new char[256];
            // Chunked reads instead of ReadLine make a prompt visible as soon as it is written,
            // even if no newline follows it.
            for (int n; (n = p.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                lock (output) output.Append(buffer, 0, n);
        });
        for (var i = 0; i < typed.Length; i++)
        {
            // The i-th line is typed only after i+1 occurrences of ": " appear in all output so
            // far. "" stands for found, because Until needs a non-null result.
            Until(() => { lock (output) return Regex.Matches(output.ToString(), ": ").Count > i ? "" : null; });
            Thread.Sleep(1000);
            // "\r" is the Enter key as a terminal receives it.
            p.StandardInput.Write(typed[i] + "\r");
            p.StandardInput.Flush();
        }

        Assert.True(p.WaitForExit(60000));
        reader.Wait(10000);
        // The returned text is stdout followed by all of stderr.
        lock (output) return (p.ExitCode, output + err.Result);
    }

    string Provision()
    {
        var (code, output) = Cli("--provision");
        Assert.Equal(0, code);
        // This takes the first run of 64 uppercase hex digits, or "" if the output has none.
        return Regex.Match(output, "[0-9A-F]{64}").Value;
    }

    /// <summary>The ESP32 stand-in holding <paramref name="hexKey"/>; returns the modem-line shim the client needs.</summary>
    (Process Device, string Shim) PlugEsp32(string hexKey)
    {
        var p = Start("python3", $"\"{Stubs}/esp32_device.py\" {_port} {hexKey}");
        // The first line is expected as "READY <x> <shim>". Index 2 is the shim that
        // StartMainWindow puts in LD_PRELOAD.
        var ready = p.StandardOutput.ReadLine()!.Split(' ');
        Assert.Equal("READY", ready[0]);
        return (p, ready[2]);
    }

    static void Unplug(Process device)
    {
        Process.Start("kill", $"-TERM {device.Id}")!.WaitForExit();
        device.WaitForExit(5000);
    }

    static T Until<T>(Func<T?> probe, int seconds = 30, Func<string>? state = null) where T : class
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                // InvalidOperationException (e.g. Invoke on a window that is closing) counts as
                // "not yet" only until the deadline. After it, the exception propagates.
                if (probe() is { } found)
                    return found;
            }
            catch (InvalidOperationException) when (DateTime.UtcNow < end)
            {
            }

            Assert.True(DateTime.UtcNow < end, "timed out " + state?.Invoke());
            Thread.Sleep(200);
        }
    }

    /// <summary>Next log line (after the last one taken) containing <paramref name="text"/>.</summary>
    string NextLog(string text, int seconds = 30) => Until(() =>
    {
        // All log files are re-read on every poll. The cursor indexes this concatenated list, so a
        // line already taken is not matched again, e.g. by two successive Command=OPEN waits.
        var lines = Directory.GetFiles(Path.Combine(_dir, "logs")).SelectMany(File.ReadAllLines).ToList();
        var i = lines.FindIndex(_logCursor, l => l.Contains(text));
        if (i < 0)
            return null;
        _logCursor = i + 1;
        return lines[i];
    }, seconds);

    // ---- windows in this process: Program.Main on a UI thread, driven through the form's own controls ----

    /// <summary>One UI thread for every run: Mono's WindowsFormsSynchronizationContext posts to the thread that first made it.</summary>
    static readonly BlockingCollection<Action> UiQueue = StartUiThread();

    /// <summary>
    /// This is a background thread, so it never keeps the test process alive.
    /// </summary>
    static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var ui = new Thread(() =>
        {
            foreach (var run in queue.GetConsumingEnumerable())
                run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return queue;
    }

    static void RunApp(string[] args, Action<Form> drive)
    {
        var main = Type.GetType("DravonixVhd.Client.Program, DravonixVhd.Client", true)!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var exited = new ManualResetEventSlim();
        // This snapshot is taken before Main starts, so the form found below and CloseAll only
        // ever touch windows this run opened.
        var earlier = Application.OpenForms.Cast<Form>().ToList(); // windows left by other tests' ended loops are not this run's
        UiQueue.Add(() =>
        {
            try
            {
                Security.Tests.Net48.UiThread.OwnContinuationsHere();
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                // This is set in finally, so Shut also sees Main ending by an exception.
                exited.Set();
            }
        });
        // The first new top-level window is taken as the form to drive.
        var form = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.TopLevel && !earlier.Contains(f)));
        try
        {
            drive(form);
        }
        catch
        {
            // Closing before rethrowing matters: otherwise Main's loop keeps occupying the shared
            // UI thread, and the next RunApp's action waits behind it.
            Shut(earlier, exited);
            throw;
        }

        Assert.True(Shut(earlier, exited), "Program.Main did not return");
    }

    /// <summary>Closes the run's windows until Program.Main returns: Mono may pass over a close while a modal box is still shutting down.</summary>
    static bool Shut(List<Form> earlier, ManualResetEventSlim exited)
    {
        for (var i = 0; i < 30; i++)
        {
            try { CloseAll(earlier); } catch (InvalidOperationException) { }
            if (exited.Wait(1000)) return true;
        }
        return false;
    }

    /// <summary>Closes the run's message boxes; its other windows once no box is up and the click that showed one has returned
    /// (as a user closes them: a window closed inside a box's modal loop does not end Program.Main's loop).</summary>
    static void CloseAll(List<Form> earlier)
    {
        // Reverse puts the newest window first.
        var open = Application.OpenForms.Cast<Form>().Where(f => f.TopLevel && !earlier.Contains(f)).Reverse().ToList();
        var boxes = open.Where(f => f.Modal).ToList();
        foreach (var box in boxes)
            box.Invoke(new Action(() => box.DialogResult = DialogResult.Cancel));
        // A null _lastClick counts as finished. Only a click still running holds the other windows
        // open.
        if (boxes.Count > 0 || _lastClick?.IsCompleted == false)
            return;
        foreach (var window in open)
            window.Invoke(new Action(window.Close));
    }

    static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    static string Text(Form f, string control) => (string)f.Invoke(new Func<string>(() => Get<Control>(f, control).Text));

    static void SetText(Form f, string control, string text) => f.Invoke(new Action(() => Get<Control>(f, control).Text = text));

    /// <summary>
    /// This is static, like the UI thread, so it carries over from one RunApp to the next.
    /// </summary>
    static IAsyncResult? _lastClick; // the last click's handler: in its message box's modal loop until that loop ends

    /// <summary>Clicks once the click before has returned: Mono runs an Invoke inside the modal loop of a box just closed,
    /// so a click sent earlier would run nested in it, and that loop would outlive its box.</summary>
    static void Click(Form f, string button)
    {
        // After 30 s the click is sent even if the previous one has not returned.
        _lastClick?.AsyncWaitHandle.WaitOne(30000);
        _lastClick = f.BeginInvoke(new Action(() => Get<Button>(f, button).PerformClick()));
    }

    static string WaitText(Form f, string control, string contains, int seconds = 30) =>
        Until(() => Text(f, control) is var t && t.Contains(contains) ? t : null, seconds, () => Text(f, control));

    /// <summary>Answers the message box the form shows and returns its text.</summary>
    static string Answer(DialogResult answer)
    {
        // The box is found by type name and its text read from a private field by reflection.
        var box = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"));
        var text = (string)box.Invoke(new Func<string>(() => Get<string>(box, "msgbox_text")));
        box.Invoke(new Action(() => box.DialogResult = answer));
        // This returns only after the box has left OpenForms, so the next Click or Answer cannot
        // find this box again.
        Until(() => Application.OpenForms.Cast<Form>().Any(f => f == box) ? null : box);
        return text;
    }

    // ---- the exe's own main window with the ESP32 pty device (LD_PRELOAD shim), clicked with xdotool ----

    string _window = "";
    readonly StringBuilder _appOutput = new();

    void StartMainWindow(string shim)
    {
        // The shim from PlugEsp32 goes in through LD_PRELOAD. stdin is closed at once, since
        // nothing is typed.
        var p = Start("mono", $"\"{Exe}\"", psi => psi.EnvironmentVariables["LD_PRELOAD"] = shim);
        p.StandardInput.Close();
        p.OutputDataReceived += (_, e) => { lock (_appOutput) _appOutput.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        // --sync blocks until a window with this title exists. Its first output line is the window
        // id that ClickMain targets.
        var search = Start("xdotool", "search --sync --name \"Dravonix VHD Secure Folder\"");
        Assert.True(search.WaitForExit(60000));
        _window = search.StandardOutput.ReadLine()!;
        // Clicks wait until the first STATUS command is logged. This also moves the log cursor
        // past it.
        NextLog("Command=STATUS");
    }

    /// <summary>Main tab buttons: 상태 새로고침 x=76, 보안 폴더 열기 x=238, 잠그기 x=388.</summary>
    void ClickMain(int x) => Start("xdotool", $"mousemove --window {_window} {x} 272 click 1").WaitForExit();

    string StandInDisks => File.ReadAllText(Path.Combine(_dir, "disks.json"));

    void CreateVhdWithWizard() => RunApp(new[] { "--vhd-wizard" }, wizard =>
    {
        Click(wizard, "_btnCreate");
        WaitText(wizard, "_txtLog", "완료", 60);
    });

    public void Dispose()
    {
        // Each process gets TERM first and a hard Kill after 3 s.
        foreach (var p in _started.Where(p => !p.HasExited))
        {
            Process.Start("kill", $"-TERM {p.Id}")!.WaitForExit();
            if (!p.WaitForExit(3000))
                p.Kill();
        }

        // This writes appsettings.json back with port COM5, so the shared file no longer points
        // into the deleted temp directory.
        WriteSettings(10, "COM5");
        Directory.Delete(_dir, true);
    }

    // ---- one test per job ----

    [Fact]
    public void Provision_DpapiAndPassword_WriteKeyAndPrintIt_PrintBitLockerHexDerivesFromIt()
    {
        var missing = Cli("--print-bitlocker-hex");
        Assert.Equal(1, missing.Code);
        Assert.Contains("Master key file missing. Run --provision first.", missing.Output);

        var hex = Provision();
        var dpapiFile = File.ReadAllBytes(KeyFile);
        // A plain provision writes a non-envelope file. Only --encrypt-with-password makes it an
        // envelope (checked below).
        Assert.False(MasterKeyEnvelope.IsEnvelope(dpapiFile));
        var derived = DravonixVhdDerivation.DeriveBitLockerPasswordHex(Convert.FromHexString(hex));
        Assert.Contains(derived, Cli("--print-bitlocker-hex").Output);

        Assert.Contains("비밀번호가 일치하지 않습니다.", Cli("--provision --encrypt-with-password", "password-1", "password-2").Output);
        Assert.Contains("8자 이상이어야", Cli("--provision --encrypt-with-password", "short", "short").Output);
        // Both refused password provisions leave the key file byte-for-byte as it was.
        Assert.Equal(dpapiFile, File.ReadAllBytes(KeyFile));

        var (code, output) = Cli("--provision --encrypt-with-password", "password-1", "password-1");
        Assert.Equal(0, code);
        hex = Regex.Match(output, "[0-9A-F]{64}").Value;
        Assert.True(MasterKeyEnvelope.IsEnvelope(File.ReadAllBytes(KeyFile)));
        derived = DravonixVhdDerivation.DeriveBitLockerPasswordHex(Convert.FromHexString(hex));
        Assert.Contains(derived, Cli("--print-bitlocker-hex", "password-1").Output);
    }

    [Fact]
    public void MainWindow_Status_ShowsVhdDrivePortPresenceAndLocked()
    {
        Provision();
        var (device, _) = PlugEsp32(new string('0', 64));
        RunApp(Array.Empty<string>(), form =>
        {
            WaitText(form, "_lblVaultValue", "Locked");
            Assert.Equal(Vhd, Text(form, "_lblVhdValue"));
            Assert.Equal("F:", Text(form, "_lblDriveValue"));
            Assert.Equal(_port + "  ·  포트 인식됨", Text(form, "_lblConnValue"));

            Unplug(device);
            Click(form, "_refreshBtn");
            WaitText(form, "_lblConnValue", "포트 없음");
        });
    }

    [Fact]
    public void Open_UnlocksWithMatchingEsp32_RefusesWrongKeyAndMissingDevice()
    {
        var hex = Provision();
        CreateVhdWithWizard();
        // Because this key is not the provisioned one, OPEN must fail HMAC verification.
        var (stranger, shim) = PlugEsp32(new string('7', 64));
        StartMainWindow(shim);

        ClickMain(238);
        Assert.Contains("msg=HMAC verification failed.", NextLog("Command=OPEN"));
        Unplug(stranger);
        ClickMain(238);
        Assert.Contains("msg=ESP32 serial port not present (USB?).", NextLog("Command=OPEN"));
        Assert.DoesNotContain("Unlocked", StandInDisks);

        PlugEsp32(hex);
        ClickMain(238);
        Assert.EndsWith("success=True state=Unlocked msg=Opened", NextLog("Command=OPEN"));
        Assert.Contains("\"DriveLetter\": \"F\"", StandInDisks);
        Assert.Contains("\"Unlocked\": true", StandInDisks);
        // The stub explorer.exe on PATH prints to the app's stdout, which _appOutput collects.
        Until(() => { lock (_appOutput) return _appOutput.ToString().Contains(@"explorer.exe: open F:\") ? "" : null; });
    }

    [Fact]
    public void Close_ByButtonOnUnplugAndOnIdle_LocksAndDismounts()
    {
        // One idle minute lets the idle auto-close arrive inside the 90 s wait below.
        WriteSettings(1);
        var hex = Provision();
        CreateVhdWithWizard();
        var (device, shim) = PlugEsp32(hex);
        StartMainWindow(shim);

        ClickMain(238);
        NextLog("state=Unlocked msg=Opened");
        ClickMain(388);
        Assert.EndsWith("success=True state=Locked msg=Closed", NextLog("Command=CLOSE"));
        Assert.Equal("{}", StandInDisks.Trim());

        ClickMain(238);
        NextLog("state=Unlocked msg=Opened");
        Unplug(device);
        Assert.EndsWith("state=Locked msg=Auto-closed: ESP32 disconnected", NextLog("Auto-close", 20));
        Assert.Equal("{}", StandInDisks.Trim());

        PlugEsp32(hex);
        ClickMain(238);
        NextLog("state=Unlocked msg=Opened");
        Assert.EndsWith("state=Locked msg=Auto-closed: Idle timeout", NextLog("Auto-close", 90));
        Assert.Equal("{}", StandInDisks.Trim());
    }

    [Fact]
    public void MasterPassword_VerifySaveAndDeleteCache()
    {
        File.WriteAllBytes(KeyFile, MasterKeyEnvelope.Protect(new byte[32], "password-1"));
        RunApp(Array.Empty<string>(), form =>
        {
            SetText(form, "_txtMasterPwd", "password-2");
            Click(form, "_btnVerifyMasterPwd");
            Assert.Equal("검증 실패: Wrong password or corrupted master key file.", Answer(DialogResult.OK));
            SetText(form, "_txtMasterPwd", "password-1");
            Click(form, "_btnVerifyMasterPwd");
            Assert.StartsWith("검증 성공", Answer(DialogResult.OK));
            Click(form, "_btnSaveMasterPwd");
            Assert.StartsWith("이 Windows 사용자 계정으로만", Answer(DialogResult.OK));
        });
        RunApp(Array.Empty<string>(), form =>
        {
            Assert.Equal("password-1", Text(form, "_txtMasterPwd"));
            SetText(form, "_txtMasterPwd", "");
            Click(form, "_btnSaveMasterPwd");
            Assert.StartsWith("입력란이 비어 있습니다.", Answer(DialogResult.Yes));
            Assert.Equal("저장된 캐시를 삭제했습니다.", Answer(DialogResult.OK));
        });
        // A third start with an empty field shows the cache under XDG_DATA_HOME is gone.
        RunApp(Array.Empty<string>(), form => Assert.Equal("", Text(form, "_txtMasterPwd")));
    }

    [Fact]
    public void Settings_SaveWritesAppsettingsAndReloadsSession_ReloadReadsFile()
    {
        Provision();
        RunApp(Array.Empty<string>(), form =>
        {
            WaitText(form, "_lblVaultValue", "Locked");
            // Tab index 2 holds the settings controls used below.
            form.Invoke(new Action(() => Get<TabControl>(form, "_tabs").SelectedIndex = 2));
            SetText(form, "_txtSetCom", "/dev/ttyUSB999");
            SetText(form, "_txtSetVhd", "");
            Click(form, "_btnSaveSettings");
            Assert.Equal("VHD 경로를 입력하세요.", Answer(DialogResult.OK));

            SetText(form, "_txtSetVhd", Path.Combine(_dir, "other.vhd"));
            form.Invoke(new Action(() => Get<NumericUpDown>(form, "_numSetAutoLock").Value = 25));
            Click(form, "_btnSaveSettings");
            Assert.Equal("저장했고 설정을 반영했습니다.", Answer(DialogResult.OK));
            var saved = File.ReadAllText(Path.Combine(AppDir, "appsettings.json"));
            Assert.Contains("\"Esp32SerialPort\": \"/dev/ttyUSB999\"", saved);
            Assert.Contains("\"AutoLockIdleMinutes\": 25", saved);
            WaitText(form, "_lblConnValue", "/dev/ttyUSB999");
            Assert.Equal(Path.Combine(_dir, "other.vhd"), Text(form, "_lblVhdValue"));

            // The file is changed behind the form's back, so the reload must read it from disk.
            WriteSettings(10);
            Click(form, "_btnReloadSettingsFile");
            WaitText(form, "_lblConnValue", _port);
            Assert.Equal(Vhd, Text(form, "_txtSetVhd"));
            Assert.Equal(_port, Text(form, "_txtSetCom"));
        });
    }

    [Fact]
    public void VhdWizard_CreatesBitLockerVhd_RefusesExistingFile()
    {
        RunApp(new[] { "--vhd-wizard" }, wizard =>
        {
            Click(wizard, "_btnCreate");
            WaitText(wizard, "_txtLog", "마스터 키 파일이 없습니다");
        });
        Provision();
        RunApp(new[] { "--vhd-wizard" }, wizard =>
        {
            Click(wizard, "_btnCreate");
            WaitText(wizard, "_txtLog", "완료", 60);
            Click(wizard, "_btnCreate");
            WaitText(wizard, "_txtLog", "VHD already exists", 60);
        });
        Assert.Contains("\"PasswordHash\"", File.ReadAllText(Vhd));
    }
}
