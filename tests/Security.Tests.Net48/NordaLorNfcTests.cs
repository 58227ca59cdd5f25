using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Reflection;
using System.Windows.Forms;
using NordaLor;
using Xunit;

namespace Security.Tests;

/// <summary>
/// NordaLor's NFC jobs through the real reader stack: pcscd with vsmartcard's virtual reader
/// (stubs/nfc/reader.conf.d) and the phone's HCE card (stubs/nfc/phone_card.py), Sirius_Q (stubs/sirius_q.py).
/// </summary>
public class NordaLorNfcTests
{
    private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordaLor", "NfcCredentialMapping.json");

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "Security.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);

    private static Process Start(string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Root })!;

    private static void Until(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Timed out waiting for: " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>pcscd with the virtual NFC reader, or with no reader at all.</summary>
    private sealed class Pcscd : IDisposable
    {
        private readonly Process process;

        public Pcscd(bool withReader)
        {
            var conf = withReader ? Path.Combine(Root, "stubs", "nfc", "reader.conf.d") : Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "no-readers")).FullName;
            process = Start("pcscd", $"-f -c \"{conf}\"");
            Until(() => File.Exists("/run/pcscd/pcscd.comm"), "pcscd socket");
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString())!.WaitForExit();
            process.WaitForExit(10000);
        }
    }

    /// <summary>The phone on the reader for 3 seconds, answering with the payload.</summary>
    private static string Tap(string payload)
    {
        using var card = Start("python3", $"stubs/nfc/phone_card.py {payload} --seconds 3");
        var output = card.StandardOutput.ReadToEnd();
        card.WaitForExit();
        Thread.Sleep(500);
        return output;
    }

    private static Process StartSiriusQ()
    {
        var server = Start("python3", "stubs/sirius_q.py --port 2223");
        Until(() => { try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", 2223); return true; } catch { return false; } }, "Sirius_Q");
        return server;
    }

    private static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    private static T Ui<T>(Form form, Func<T> f) => (T)form.Invoke(f);

    private static void Click(Form form, string button) => form.BeginInvoke(new Action(() => Get<Button>(form, button).PerformClick()));

    /// <summary>Waits for a message box, presses its button and returns its caption.</summary>
    private static string Answer(Form form, string buttonText = "OK")
    {
        Form? box = null;
        Until(() => (box = Ui(form, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null, "message box", 10);
        return Ui(form, () =>
        {
            box!.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == buttonText).PerformClick();
            return box.Text;
        });
    }

    private static Thread? uiThread;

    private static Form RunForm(Func<Form> create)
    {
        Form? form = null;
        var shown = new ManualResetEventSlim();
        uiThread = new Thread(() =>
        {
            Security.Tests.Net48.UiThread.OwnContinuationsHere();
            form = create();
            form.Shown += (s, e) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        Assert.True(shown.Wait(30000), "form shown");
        return form!;
    }

    /// <summary>Closes the window (and any message box left open) and waits for its UI thread's loop to end.</summary>
    private static void CloseForm(Form form) => Security.Tests.Net48.UiThread.Close(form, uiThread);

    private static string Log(Form form) => Ui(form, () => Get<TextBox>(form, "txtOutput").Text);

    /// <summary>Writes NfcCredentialMapping.json (the store Form1 reads) and returns the NFC auth log path it names.</summary>
    private static string WriteStore(bool otpAutoLogin)
    {
        var log = Path.Combine(Path.GetTempPath(), "nfc_auth_" + Guid.NewGuid().ToString("N") + ".log");
        var store = new NfcCredentialStore();
        store.Settings.LogPath = log;
        store.Settings.OtpAutoLogin = otpAutoLogin;
        store.Settings.OtpAutoLoginUser = "alice";
        store.Settings.OtpAutoLoginDomain = "CORP";
        store.Settings.OtpAutoLoginPassword = "pw1";
        store.Save(StorePath);
        return log;
    }

    /// <summary>Gen OTP, then the phone taps the OTP the server sent (its hash is the server PublicKey).</summary>
    private static string GenerateAndTapServerOtp(Form form)
    {
        var previous = Ui(form, () => Get<TextBox>(form, "textBoxOTP").Text);
        Click(form, "buttonGenerate");
        string otp = previous;
        Until(() => (otp = Ui(form, () => Get<TextBox>(form, "textBoxOTP").Text)) != previous && otp.Length == 10, "OTP from Sirius_Q");
        Tap(otp);
        return otp;
    }

    [Fact]
    public void NfcButton_WithNoReaderSaysSo_WithReaderStartsCardDetection()
    {
        var sirius = StartSiriusQ();
        Form? form = null;
        try
        {
            using (new Pcscd(withReader: false))
            {
                form = RunForm(() => new Form1());
                Until(() => Log(form).Contains("Auto-connection to server successful"), "auto-connect");
                var before = Log(form).Length;
                Click(form, "buttonInitializeNfc");
                Assert.Equal("Error", Answer(form));
                Assert.Contains("No NFC readers found", Log(form).Substring(before));
            }
            using (new Pcscd(withReader: true))
            {
                Click(form, "buttonInitializeNfc");
                Assert.Equal("NFC Ready", Answer(form));
                Assert.Contains("Started NFC card detection on Virtual NFC PCD 00 00.", Log(form));
                Assert.Equal("TCP: Connected, NFC: Connected", Ui(form, () => Get<Label>(form, "labelConnection").Text));
                CloseForm(form);
                form = null;
            }
        }
        finally
        {
            if (form != null) CloseForm(form);
            sirius.Kill();
        }
    }

    [Fact]
    public void NfcButton_WindowClosedWhileTheReaderStarts_Closes()
    {
        var form = RunForm(() => new Form1()); // no pcscd: each start of the reader retries for 3 seconds
        try
        {
            Until(() => Log(form).Contains("Form loaded successfully"), "form loaded", 30);
            Click(form, "buttonInitializeNfc");
            Until(() => Log(form).Contains("Initializing NFC reader..."), "reader starting");
        }
        finally
        {
            CloseForm(form);
        }
        Assert.False(uiThread!.IsAlive, "window closed");
    }

    [Fact]
    public void CardTap_OtpIsPlotted_ServerKeyOpensAuthWindow_OtherKeyRefusedAndLogged()
    {
        var authLog = WriteStore(otpAutoLogin: false);
        var sirius = StartSiriusQ();
        using var pcscd = new Pcscd(withReader: true);
        Form? form = null;
        try
        {
            form = RunForm(() => new Form1()); // inside: a window that never shows still stops the servers
            Until(() => Log(form).Contains("Auto-connection to server successful"), "auto-connect");
            Until(() => Log(form).Contains("Started NFC card detection"), "card detection");

            Assert.Contains("00A4040007D276000085010100  < 9000", Tap("4815162342"));
            Until(() => Get<OtpManager>(form, "otpManager").GetOtps().Contains("4815162342"), "tapped OTP added");
            Assert.Equal("4815162342", Ui(form, () => Get<TextBox>(form, "textBoxOTP").Text));
            Assert.Contains("| NFC: 4815162342 | User: Unknown | Success: False | Hash mismatch", File.ReadAllText(authLog));
            Assert.NotEqual(Color.LightGreen, Ui(form, () => Get<Label>(form, "labelConnection").BackColor));

            GenerateAndTapServerOtp(form);
            Until(() => Ui(form, () => Get<Label>(form, "labelConnection").BackColor) == Color.LightGreen, "status green");
            Assert.Contains("Authentication window started (60 seconds)", Log(form));
            Assert.True(Ui(form, () => Get<System.Windows.Forms.Timer>(form, "authTimer").Enabled));
            var remaining = Ui(form, () => Get<Label>(form, "labelAuthTimer").Text);
            Assert.Matches("^00:[0-5][0-9]$", remaining);
        }
        finally
        {
            if (form != null) CloseForm(form);
            sirius.Kill();
            File.Delete(StorePath);
        }
    }

    [Fact]
    public void CardTap_WithOtpAutoLogin_NotifiesServiceAndLogsLogin_NotAgainOnceTheWindowEnded()
    {
        var authLog = WriteStore(otpAutoLogin: true);
        var requests = new System.Collections.Concurrent.BlockingCollection<string>();
        var stop = false;
        var service = new Thread(() =>
        {
            while (true)
            {
                using var pipe = new NamedPipeServerStream("NordaLorGuiPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
                pipe.WaitForConnection();
                if (stop) return;
                var line = new StreamReader(pipe).ReadLine() ?? "";
                requests.Add(line);
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(line.Contains("GetAuthState")
                    ? "{\"Status\":\"pending\",\"CompletionToken\":\"tok-42\"}" : "{\"Status\":\"ok\"}");
            }
        }) { IsBackground = true };
        service.Start();

        var sirius = StartSiriusQ();
        using var pcscd = new Pcscd(withReader: true);
        Form? form = null;
        try
        {
            form = RunForm(() => new Form1()); // inside: a window that never shows still stops the servers
            Until(() => Log(form).Contains("Auto-connection to server successful"), "auto-connect");
            Until(() => Log(form).Contains("Started NFC card detection"), "card detection");
            var otp = GenerateAndTapServerOtp(form);

            string verified = ""; // among the 2FA polling's GetAuthState requests: the token GetAuthState gave goes back with OtpVerified
            Until(() => requests.TryTake(out verified, 1000) && verified.Contains("\"Command\":\"OtpVerified\""), "OtpVerified request");
            Assert.Contains("\"CompletionToken\":\"tok-42\"", verified);
            Assert.Contains($"| NFC: {otp} | User: CORP\\alice | Success: True | Hash matched - Windows login triggered", File.ReadAllText(authLog));
            Assert.Contains("Windows login triggered for: CORP\\alice", Log(form));

            Click(form, "buttonClear"); // the window ends; the same card tapped again logs no one in
            Until(() => Log(form).Contains("All data cleared successfully"), "cleared");
            Tap(otp);
            Until(() => Log(form).Contains("Authentication window expired. New server PublicKey required."), "second tap");
            Assert.Single(File.ReadAllLines(authLog), l => l.Contains("Windows login triggered"));
        }
        finally
        {
            if (form != null) CloseForm(form);
            sirius.Kill();
            File.Delete(StorePath);
            stop = true; // the pipe is BravaTro's: later tests must find it free
            using (var wake = new NamedPipeClientStream(".", "NordaLorGuiPipe")) wake.Connect(5000);
            service.Join(5000);
        }
    }

    [Fact]
    public void RegisterNfcSwitch_ScanSaveRefreshDelete()
    {
        File.Delete(StorePath);
        using var pcscd = new Pcscd(withReader: true);
        var main = typeof(Form1).Assembly.GetType("NordaLor.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        uiThread = new Thread(() =>
        {
            Security.Tests.Net48.UiThread.OwnContinuationsHere();
            main.Invoke(null, new object[] { new[] { "--register-nfc" } });
        }) { IsBackground = true };
        uiThread.Start();
        Form? form = null;
        Until(() => (form = Application.OpenForms.OfType<NfcRegistrationForm>().FirstOrDefault()) != null && form.IsHandleCreated, "registration window");
        try
        {
            Click(form!, "_btnScan");
            Until(() => Ui(form!, () => Get<TextBox>(form!, "_txtNfcUid").Text) == "Waiting for NFC tag...", "scanning");
            Tap("CASSIOPEIA-KEY-01");
            Assert.Equal("CASSIOPEIAKEY01", Ui(form!, () => Get<TextBox>(form!, "_txtNfcUid").Text));

            Ui(form!, () => Get<TextBox>(form!, "_txtUsername").Text = "alice");
            Click(form!, "_btnSave");
            Assert.Equal("Success", Answer(form!));
            var saved = NfcCredentialStore.Load(StorePath).FindByNfcUid("CASSIOPEIAKEY01");
            Assert.Equal("alice", saved.Username);
            Assert.Equal(".", saved.Domain);

            Click(form!, "_btnRefresh");
            Until(() => Ui(form!, () => Get<ListBox>(form!, "_listMappings").Items.Cast<string>().Contains("CASSIOPEIAKEY01 -> .\\alice")), "listed");

            Ui(form!, () => Get<ListBox>(form!, "_listMappings").SelectedIndex = 0);
            Click(form!, "_btnDelete");
            Assert.Equal("Confirm Delete", Answer(form!, "Yes"));
            Assert.Equal("Success", Answer(form!));
            Assert.Empty(NfcCredentialStore.Load(StorePath).Mappings);
            Assert.Empty(Ui(form!, () => Get<ListBox>(form!, "_listMappings").Items));
        }
        finally
        {
            CloseForm(form!);
            File.Delete(StorePath);
        }
    }

    [Fact]
    public void NfcAuthenticationService_MappedTapRaisesCredentials_UnmappedIsLogged_PasswordKeptProtected_UnreadableStoreKept()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nfcauth-" + Guid.NewGuid().ToString("N"))).FullName;
        var config = Path.Combine(dir, "NfcCredentialMapping.json");
        var store = new NfcCredentialStore();
        store.Settings.LogPath = Path.Combine(dir, "nfc_auth.log");
        store.AddMapping(new NfcCredentialMapping { NfcUid = "CASSIOPEIA-KEY-01", Username = "alice", Domain = "CORP", Password = "s3cret" });
        store.Save(config);
        Assert.DoesNotContain("s3cret", File.ReadAllText(config));

        using var pcscd = new Pcscd(withReader: true);
        using var service = new NfcAuthenticationService();
        var ready = new System.Collections.Concurrent.BlockingCollection<(string, string, string)>();
        service.OnAuthenticationReady += (user, domain, password) => ready.Add((user, domain, password));
        service.Initialize(config);
        service.Start();

        Tap("CASSIOPEIA-KEY-01");
        Assert.True(ready.TryTake(out var credentials, 10000));
        Assert.Equal(("CORP\\alice", "CORP", "s3cret"), credentials);

        Tap("UNMAPPED-KEY");
        Assert.Contains("| NFC: UNMAPPEDKEY | User: Unknown | Success: False | No mapping found", File.ReadAllText(store.Settings.LogPath));

        File.WriteAllText(config, "{\"mappings\": ["); // a file cut short: no mapping added over it
        using var again = new NfcAuthenticationService();
        again.Initialize(config);
        Assert.False(again.AddNfcMapping("OTHER-KEY", "bob", "."));
        Assert.Equal("{\"mappings\": [", File.ReadAllText(config));
    }
}
