/*
 * Shows a tabbed settings window that loads and saves two settings objects,
 * DravonixServiceSettings and DravonixConfig, and manages one HMAC key file at MvpKeyPath. The
 * constructor builds every tab first, which creates the control fields, and only then calls
 * LoadAll to fill them. Reload repeats LoadAll, and Save runs SaveAll, which writes the controls
 * back. The MVP tab generates or imports key bytes into the key file. SendMvpKeyToPhoneAsync reads
 * that same file and sends it with a PIN over TCP as one JSON line. Every operation reports its
 * failure in a message box instead of throwing.
 */
using System.Security.Cryptography;
using BravaTro;

namespace NorreRen;

public class MainForm : Form
{
    /// <summary>
    /// Generating, importing, previewing and sending all use this one path, and generating or
    /// importing overwrites whatever key is already there.
    /// </summary>
    private const string MvpKeyPath = @"C:\Dravonix\mvp_hmac.key";
    /// <summary>
    /// SendMvpKeyToPhoneAsync connects to this port on the phone, and the send button's text shows
    /// it.
    /// </summary>
    private const int MvpKeyProvisionPort = 2226;

    private readonly TabControl _tabs = new();
    /// <summary>
    /// The Build*Tab methods assign these null! fields, so they are non-null only once the
    /// constructor has built the tabs, which LoadAll and SaveAll rely on.
    /// </summary>
    private ComboBox _activePlugin = null!;
    private CheckBox _cbServer = null!;
    private CheckBox _cbMvp = null!;
    private CheckBox _cbNfc = null!;
    private CheckBox _cbEsp = null!;
    private TextBox _tokenExpiry = null!;
    private TextBox _mvpTimeout = null!;
    private TextBox _mvpKeyPreview = null!;
    private TextBox _mvpImport = null!;
    private TextBox _mvpPhoneIp = null!;
    private TextBox _mvpPhonePin = null!;
    private TextBox _srvIp = null!;
    private TextBox _srvPort = null!;
    private TextBox _srvUser = null!;
    private TextBox _srvAes = null!;
    /// <summary>
    /// Holds the object from the last LoadAll; SaveAll changes it in place and saves it, so values
    /// the form does not show are written back as they were loaded.
    /// </summary>
    private DravonixServiceSettings _settings = new();

    public MainForm()
    {
        Text = "Dravonix Settings";
        Width = 640;
        Height = 520;
        StartPosition = FormStartPosition.CenterScreen;

        _tabs.Dock = DockStyle.Fill;
        Controls.Add(_tabs);

        // The tabs must be built before LoadAll at the end of the constructor, because LoadAll
        // writes into the controls these builders create.
        _tabs.TabPages.Add(BuildGeneralTab());
        _tabs.TabPages.Add(BuildMvpTab());
        _tabs.TabPages.Add(BuildServerTab());
        _tabs.TabPages.Add(BuildPlaceholderTab("NFC", "NFC plugin options will be added later."));
        _tabs.TabPages.Add(BuildPlaceholderTab("ESP", "ESP plugin options will be added later."));

        // The right-to-left flow puts the first-added Save button at the right edge, with Reload
        // to its left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8)
        };
        var btnSave = new Button { Text = "Save settings", AutoSize = true };
        btnSave.Click += (_, _) => SaveAll();
        var btnReload = new Button { Text = "Reload", AutoSize = true };
        // Reload discards unsaved edits by reading both settings sources again.
        btnReload.Click += (_, _) => LoadAll();
        footer.Controls.Add(btnSave);
        footer.Controls.Add(btnReload);
        Controls.Add(footer);

        LoadAll();
    }

    /// <summary>
    /// Lays out the plugin selector, the four enable checkboxes and the two timeout fields in a
    /// grid, with labels in the 35% column and editors in the 65% column.
    /// </summary>
    private TabPage BuildGeneralTab()
    {
        var page = new TabPage("General");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));

        layout.Controls.Add(new Label { Text = "Active plugin", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        _activePlugin = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        // These strings must stay upper case, because they are the plugin ids LoadAll and SaveAll
        // use and LoadAll selects by the upper-cased ActivePlugin.
        _activePlugin.Items.AddRange(new object[] { "SERVER", "MVP_HMAC", "NFC", "ESP" });
        layout.Controls.Add(_activePlugin, 1, 0);

        layout.Controls.Add(new Label { Text = "Enable SERVER", AutoSize = true }, 0, 1);
        _cbServer = new CheckBox { AutoSize = true };
        layout.Controls.Add(_cbServer, 1, 1);

        layout.Controls.Add(new Label { Text = "Enable MVP_HMAC", AutoSize = true }, 0, 2);
        _cbMvp = new CheckBox { AutoSize = true };
        layout.Controls.Add(_cbMvp, 1, 2);

        layout.Controls.Add(new Label { Text = "Enable NFC", AutoSize = true }, 0, 3);
        _cbNfc = new CheckBox { AutoSize = true };
        layout.Controls.Add(_cbNfc, 1, 3);

        layout.Controls.Add(new Label { Text = "Enable ESP", AutoSize = true }, 0, 4);
        _cbEsp = new CheckBox { AutoSize = true };
        layout.Controls.Add(_cbEsp, 1, 4);

        layout.Controls.Add(new Label { Text = "Token expiry (sec)", AutoSize = true }, 0, 5);
        _tokenExpiry = new TextBox { Dock = DockStyle.Fill };
        layout.Controls.Add(_tokenExpiry, 1, 5);

        layout.Controls.Add(new Label { Text = "MVP auth timeout (sec)", AutoSize = true }, 0, 6);
        _mvpTimeout = new TextBox { Dock = DockStyle.Fill };
        layout.Controls.Add(_mvpTimeout, 1, 6);

        layout.Controls.Add(new Label { Text = "setting.json: C:\\Dravonix\\setting.json", AutoSize = false, Height = 36 }, 0, 7);
        // Controls[^1] is the label added just above, so that label spans both columns.
        layout.SetColumnSpan(layout.Controls[^1], 2);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Rows are added in order from 0 to 11 with no RowCount set, and most rows span both columns
    /// so the key controls take the full width.
    /// </summary>
    private TabPage BuildMvpTab()
    {
        var page = new TabPage("MVP HMAC");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var btnGen = new Button { Text = "Generate 32-byte key" };
        btnGen.Click += (_, _) =>
        {
            try
            {
                var dir = Path.GetDirectoryName(MvpKeyPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Produces 32 cryptographically random bytes, which overwrite the file; the
                // preview shows them as Base64, which is 44 characters for 32 bytes.
                var key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(MvpKeyPath, key);
                _mvpKeyPreview.Text = Convert.ToBase64String(key);
                MessageBox.Show(this, $"Saved to {MvpKeyPath}", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        layout.Controls.Add(btnGen, 0, 0);
        layout.SetColumnSpan(btnGen, 2);

        layout.Controls.Add(new Label { Text = "Key (Base64 preview)", AutoSize = true }, 0, 1);
        layout.SetColumnSpan(layout.Controls[^1], 2);

        _mvpKeyPreview = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, Height = 60, Multiline = true };
        layout.Controls.Add(_mvpKeyPreview, 0, 2);
        layout.SetColumnSpan(_mvpKeyPreview, 2);

        layout.Controls.Add(new Label { Text = "Import (Base64 or hex)", AutoSize = true }, 0, 3);
        layout.SetColumnSpan(layout.Controls[^1], 2);

        _mvpImport = new TextBox { Dock = DockStyle.Fill };
        layout.Controls.Add(_mvpImport, 0, 4);
        layout.SetColumnSpan(_mvpImport, 2);

        var btnImport = new Button { Text = "Save imported key" };
        btnImport.Click += (_, _) =>
        {
            try
            {
                // Strips surrounding whitespace, spaces and line breaks so a key pasted across
                // several lines still parses; tabs inside the text are not removed.
                var text = _mvpImport.Text.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "");
                byte[] key;
                // Even-length text made only of hex digits is always read as hex, even if it is
                // also valid Base64, and anything else is read as Base64. Bad Base64 throws, and
                // the catch below reports it. For example, 32 hex characters give 16 bytes. Empty
                // input takes the hex branch, yields zero bytes and fails the length check.
                if (text.Length % 2 == 0 && text.All(Uri.IsHexDigit))
                    key = Convert.FromHexString(text);
                else
                    key = Convert.FromBase64String(text);
                // A key shorter than 16 bytes is rejected before any write, so the existing key
                // file stays unchanged.
                if (key.Length < 16)
                {
                    MessageBox.Show(this, "Key must be at least 16 bytes.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var dir = Path.GetDirectoryName(MvpKeyPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllBytes(MvpKeyPath, key);
                _mvpKeyPreview.Text = Convert.ToBase64String(key);
                MessageBox.Show(this, "Key saved.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        layout.Controls.Add(btnImport, 0, 5);
        layout.SetColumnSpan(btnImport, 2);

        var help = new Label
        {
            Text = "Use the same key on the phone (Cassiopeia MVP mode). BravaTro reads this file on each auth request.",
            AutoSize = true,
            MaximumSize = new Size(520, 0)
        };
        layout.Controls.Add(help, 0, 6);
        layout.SetColumnSpan(help, 2);

        layout.Controls.Add(new Label { Text = "Send key → phone (Wi‑Fi)", AutoSize = true }, 0, 7);
        layout.SetColumnSpan(layout.Controls[^1], 2);

        layout.Controls.Add(new Label { Text = "Phone IP", AutoSize = true }, 0, 8);
        _mvpPhoneIp = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "e.g. 192.168.49.x" };
        layout.Controls.Add(_mvpPhoneIp, 1, 8);

        layout.Controls.Add(new Label { Text = "PIN (6 digits)", AutoSize = true }, 0, 9);
        _mvpPhonePin = new TextBox { Dock = DockStyle.Fill, MaxLength = 6 };
        layout.Controls.Add(_mvpPhonePin, 1, 9);

        var btnSend = new Button { Text = $"Send key to Cassiopeia (TCP {MvpKeyProvisionPort})" };
        // SendMvpKeyToPhoneAsync catches its own exceptions, so none escape this async event
        // handler.
        btnSend.Click += async (_, _) => await SendMvpKeyToPhoneAsync();
        layout.Controls.Add(btnSend, 0, 10);
        layout.SetColumnSpan(btnSend, 2);

        var provHelp = new Label
        {
            Text =
                "On the phone: MVP mode → \"PC에서 키 받기\". Connect Wi‑Fi Direct first, enter this PC-visible phone IP.",
            AutoSize = true,
            MaximumSize = new Size(520, 0)
        };
        layout.Controls.Add(provHelp, 0, 11);
        layout.SetColumnSpan(provHelp, 2);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Checks the IP, the PIN and the key file before opening any connection. It then sends the
    /// saved key file, not the preview text, and waits for one reply line.
    /// </summary>
    private async Task SendMvpKeyToPhoneAsync()
    {
        var ip = _mvpPhoneIp.Text.Trim();
        var pin = _mvpPhonePin.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            MessageBox.Show(this, "Enter the phone IP address.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The PIN must be exactly six characters, each passing char.IsDigit, so it can go into the
        // JSON without escaping.
        if (pin.Length != 6 || !pin.All(char.IsDigit))
        {
            MessageBox.Show(this, "Enter the 6-digit PIN shown on the phone.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!File.Exists(MvpKeyPath))
        {
            MessageBox.Show(this, "No key file. Generate or import a key first.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            var key = await File.ReadAllBytesAsync(MvpKeyPath);
            // Applies the same 16-byte minimum as import, because the file's contents are read
            // back here and not checked again elsewhere in this method.
            if (key.Length < 16)
            {
                MessageBox.Show(this, "Key file is too short.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var b64 = Convert.ToBase64String(key);
            // Base64 text and a digits-only PIN contain no quotes or backslashes, so plain
            // interpolation gives valid JSON; the whole message is one line ending in a newline.
            var json = $"{{\"t\":\"mvp_key_v1\",\"pin\":\"{pin}\",\"k\":\"{b64}\"}}\n";
            using var client = new System.Net.Sockets.TcpClient();
            // One 15-second budget covers connecting, writing, flushing and reading the reply, and
            // running out throws, which is reported as Send failed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await client.ConnectAsync(ip, MvpKeyProvisionPort, cts.Token);
            var stream = client.GetStream();
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            await stream.WriteAsync(bytes, cts.Token);
            await stream.FlushAsync(cts.Token);
            // leaveOpen leaves the stream to the TcpClient, which is disposed when the method
            // returns.
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, leaveOpen: true);
            // The result is null when the connection ends without a line, and that case is shown
            // as (empty).
            var reply = await reader.ReadLineAsync(cts.Token);
            // Only a reply of OK, in any letter case, counts as success, and any other text is
            // shown in a warning.
            if (string.Equals(reply, "OK", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Key sent. Cassiopeia should confirm storage.", "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "Phone replied: " + (reply ?? "(empty)"), "MVP key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Send failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds four text fields for DravonixConfig values; AddRow puts each label in the fixed
    /// 120-pixel column and its editor in the stretching column.
    /// </summary>
    private TabPage BuildServerTab()
    {
        var page = new TabPage("Server");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        void AddRow(int row, string label, TextBox tb)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true }, 0, row);
            layout.Controls.Add(tb, 1, row);
        }

        _srvIp = new TextBox { Dock = DockStyle.Fill };
        _srvPort = new TextBox { Dock = DockStyle.Fill };
        _srvUser = new TextBox { Dock = DockStyle.Fill };
        _srvAes = new TextBox { Dock = DockStyle.Fill };

        AddRow(0, "Server IP", _srvIp);
        AddRow(1, "Port", _srvPort);
        AddRow(2, "User ID", _srvUser);
        AddRow(3, "AES key", _srvAes);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Used for tabs that only show a message; the page holds no controls that LoadAll or SaveAll
    /// use.
    /// </summary>
    private static TabPage BuildPlaceholderTab(string title, string text)
    {
        var page = new TabPage(title);
        page.Controls.Add(new Label { Text = text, Padding = new Padding(16), AutoSize = true });
        return page;
    }

    /// <summary>
    /// Replaces _settings with a fresh load and copies it and the DravonixConfig values into the
    /// controls. An exception stops the remaining steps, so controls after the failing step keep
    /// their old values.
    /// </summary>
    private void LoadAll()
    {
        try
        {
            _settings = DravonixServiceSettings.Load();
            // SelectedItem only takes a value that matches an existing item; an unknown plugin
            // leaves SelectedIndex at -1 and falls back to SERVER. For example, mvp_hmac is
            // upper-cased to MVP_HMAC and selected.
            _activePlugin.SelectedItem = _settings.ActivePlugin.ToUpperInvariant();
            if (_activePlugin.SelectedIndex < 0)
                _activePlugin.SelectedItem = "SERVER";

            _cbServer.Checked = _settings.IsPluginEnabled("SERVER");
            _cbMvp.Checked = _settings.IsPluginEnabled("MVP_HMAC");
            _cbNfc.Checked = _settings.IsPluginEnabled("NFC");
            _cbEsp.Checked = _settings.IsPluginEnabled("ESP");

            _tokenExpiry.Text = _settings.Security.TokenExpirySec.ToString();
            _mvpTimeout.Text = _settings.Security.MvpAuthTimeoutSec.ToString();

            if (File.Exists(MvpKeyPath))
            {
                // Shows the file as Base64 at whatever length it has; no minimum is checked here.
                var key = File.ReadAllBytes(MvpKeyPath);
                _mvpKeyPreview.Text = Convert.ToBase64String(key);
            }
            else
            {
                _mvpKeyPreview.Text = "(no key file)";
            }

            // This config object is only read into the Server tab and is not kept, which is why
            // SaveAll loads it again.
            var cfg = DravonixConfig.Load();
            _srvIp.Text = cfg.ServerIp;
            _srvPort.Text = cfg.Port.ToString();
            _srvUser.Text = cfg.UserId;
            _srvAes.Text = cfg.AesKey;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Saves _settings first, then reloads DravonixConfig, applies the Server tab fields and saves
    /// it. If the config step fails, the settings file has already been written.
    /// </summary>
    private void SaveAll()
    {
        // Updates an existing key that differs only in case, so a stored server is changed instead
        // of a second SERVER entry being added; a missing id is added.
        void SetPlugin(string id, bool on)
        {
            var keys = _settings.Plugins.Keys.ToArray();
            var existing = keys.FirstOrDefault(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                _settings.Plugins[existing] = on;
            else
                _settings.Plugins[id] = on;
        }

        try
        {
            // With nothing selected, the active plugin falls back to SERVER.
            _settings.ActivePlugin = (_activePlugin.SelectedItem as string ?? "SERVER").Trim();
            SetPlugin("SERVER", _cbServer.Checked);
            SetPlugin("MVP_HMAC", _cbMvp.Checked);
            SetPlugin("NFC", _cbNfc.Checked);
            SetPlugin("ESP", _cbEsp.Checked);

            // Text that does not parse leaves the loaded value unchanged, and parsed values are
            // clamped: 2 becomes 5 and 7200 becomes 3600.
            if (int.TryParse(_tokenExpiry.Text.Trim(), out var exp))
                _settings.Security.TokenExpirySec = Math.Clamp(exp, 5, 3600);
            // Follows the same rule with the range 15 to 600, so 10 becomes 15 and 900 becomes
            // 600.
            if (int.TryParse(_mvpTimeout.Text.Trim(), out var mvp))
                _settings.Security.MvpAuthTimeoutSec = Math.Clamp(mvp, 15, 600);

            _settings.Save();

            // Loading fresh keeps the stored values of any config fields this form does not show.
            var cfg = DravonixConfig.Load();
            cfg.ServerIp = _srvIp.Text.Trim();
            // The port is not range-checked, and non-numeric text keeps the stored port.
            if (int.TryParse(_srvPort.Text.Trim(), out var port))
                cfg.Port = port;
            cfg.UserId = _srvUser.Text.Trim();
            cfg.AesKey = _srvAes.Text.Trim();
            cfg.Save();

            MessageBox.Show(this, "Saved setting.json and config.json under C:\\Dravonix.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
