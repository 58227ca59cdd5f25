using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using NorreRen;
using Xunit;

namespace Security.Tests;

/// <summary>NorreRen's MainForm under Mono + Xvfb, driven through its buttons; message boxes are read and closed.</summary>
public class NorreRenTests
{
    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Searches direct children first, then depth-first. A prefix match lets labels with extra text
    /// match.
    /// </summary>
    private static Button ButtonStartingWith(Control root, string text) =>
        root.Controls.OfType<Button>().FirstOrDefault(b => b.Text.StartsWith(text))
        ?? root.Controls.Cast<Control>().Select(c => ButtonStartingWith(c, text)).FirstOrDefault(b => b != null)!;

    /// <summary>Clicks and returns the text of the message box the click shows.</summary>
    private static string Click(MainForm form, string button)
    {
        string? message = null;
        // Snapshot of open forms, so only a form that appears after the click is taken as the box.
        var earlier = Application.OpenForms.Cast<Form>().ToList(); // windows other tests' ended loops left behind
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // PerformClick blocks in the box's modal loop. This timer still ticks there and closes the
        // box.
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !earlier.Contains(f));
            if (box == null) return;
            // Reads the box's private message text, falling back to its title.
            message = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
            box.Close();
        };
        timer.Start();
        ButtonStartingWith(form, button).PerformClick();
        var until = DateTime.Now.AddSeconds(20);
        // Pumps messages for up to 20 s in case the box appears only after PerformClick returns.
        while (message == null && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // A fixed string makes a missing box show up in the assert message.
        return message ?? "(no message box)";
    }

    private static void InTempDirectory(Action<string> test)
    {
        var dir = Path.Combine(Path.GetTempPath(), "norreren-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir; // C:\Dravonix\... are file names in the current directory
        Security.Tests.Net48.UiThread.OwnContinuationsHere(); // the forms run on this thread
        // The previous directory is restored even when the test fails.
        try { test(dir); }
        finally { Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public void GeneralAndServerValues_AreSavedToBothFiles_AndReadBackByReload() => InTempDirectory(dir =>
    {
        using var form = new MainForm();
        form.Show();
        Field<TextBox>(form, "_tokenExpiry").Text = "45";
        Field<CheckBox>(form, "_cbNfc").Checked = true;
        Field<TextBox>(form, "_srvIp").Text = "127.0.0.1";
        Field<TextBox>(form, "_srvPort").Text = "3223";

        Assert.StartsWith("Saved setting.json and config.json", Click(form, "Save settings"));
        Assert.Contains("\"token_expiry_sec\": 45", File.ReadAllText(Path.Combine(dir, @"C:\Dravonix\setting.json")));
        Assert.Contains("\"ServerIp\": \"127.0.0.1\"", File.ReadAllText(Path.Combine(dir, @"C:\Dravonix\config.json")));

        Field<TextBox>(form, "_srvIp").Text = "edited";
        Field<TextBox>(form, "_tokenExpiry").Text = "1";
        Field<CheckBox>(form, "_cbNfc").Checked = false;
        // Reload shows no box, so it is clicked directly.
        ButtonStartingWith(form, "Reload").PerformClick();
        Assert.Equal("127.0.0.1", Field<TextBox>(form, "_srvIp").Text);
        Assert.Equal("3223", Field<TextBox>(form, "_srvPort").Text);
        Assert.Equal("45", Field<TextBox>(form, "_tokenExpiry").Text);
        Assert.True(Field<CheckBox>(form, "_cbNfc").Checked);
    });

    [Fact]
    public void MvpKey_GenerateImportAndSendToThePhoneWithItsPin() => InTempDirectory(dir =>
    {
        var keyPath = Path.Combine(dir, @"C:\Dravonix\mvp_hmac.key");
        var phoneKey = Path.Combine(dir, "phone.key");
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Security.sln"))) root = root.Parent!;
        using var phone = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(root.FullName, "stubs", "cassiopeia.py")}\" keyrecv --pin 123456 --out \"{phoneKey}\"") { UseShellExecute = false })!;
        using var form = new MainForm();
        form.Show();
        Field<TabControl>(form, "_tabs").SelectedIndex = 1;
        try
        {
            Assert.StartsWith("Saved to", Click(form, "Generate"));
            Assert.Equal(32, File.ReadAllBytes(keyPath).Length);

            var import = Field<TextBox>(form, "_mvpImport");
            import.Text = "AAECAwQFBgc=";
            Assert.Equal("Key must be at least 16 bytes.", Click(form, "Save imported key"));
            Assert.Equal(32, File.ReadAllBytes(keyPath).Length);
            import.Text = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
            Assert.Equal("Key saved.", Click(form, "Save imported key"));
            Assert.Equal(Enumerable.Range(0, 32).Select(i => (byte)i), File.ReadAllBytes(keyPath));
            import.Text = "101112131415161718191a1b1c1d1e1f"; // 16-byte hex key
            Assert.Equal("Key saved.", Click(form, "Save imported key"));
            Assert.Equal(Enumerable.Range(16, 16).Select(i => (byte)i), File.ReadAllBytes(keyPath));
            import.Text = Convert.ToBase64String(Enumerable.Range(100, 20).Select(i => (byte)i).ToArray());
            Assert.Equal("Key saved.", Click(form, "Save imported key"));
            Assert.Equal(Enumerable.Range(100, 20).Select(i => (byte)i), File.ReadAllBytes(keyPath));

            Field<TextBox>(form, "_mvpPhoneIp").Text = "127.0.0.1";
            Field<TextBox>(form, "_mvpPhonePin").Text = "654321";
            Assert.Equal("Phone replied: ERR PIN mismatch", Click(form, "Send key"));
            // A PIN mismatch must leave nothing written on the phone side.
            Assert.False(File.Exists(phoneKey));
            Field<TextBox>(form, "_mvpPhonePin").Text = "123456";
            Assert.StartsWith("Key sent.", Click(form, "Send key"));
            Assert.Equal(File.ReadAllBytes(keyPath), File.ReadAllBytes(phoneKey));
        }
        finally
        {
            // Without this the phone stub keeps waiting after the test.
            phone.Kill();
        }
    });
}
