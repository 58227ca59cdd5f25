/*
 * Builds the main window of the client. It has three tabs: a status and command page, an embedded
 * VHD wizard and a settings editor. The status buttons send STATUS, OPEN and CLOSE text commands
 * through the shared Program.Vault session, and the PipeResponse that comes back is shown in the
 * value labels and the message line. The master password box is read lazily through
 * Program.MasterPasswordGetter, which the constructor installs and FormClosed removes. The
 * settings tab round-trips DravonixVhdOptions through AppConfig.Load and AppConfig.Save. It
 * reloads the vault session from disk only while the vault is not unlocked.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DravonixVhd.Client.Configuration;
using DravonixVhd.Client.Storage;
using DravonixVhd.Shared.Ipc;

namespace DravonixVhd.Client;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Holds the explanatory hint. It is the first control on the main panel, which is why the row
    /// layout below starts at y = 56, under its 36-pixel height.
    /// </summary>
    readonly Label _lblHint = new()
    {
        Left = 16,
        Top = 12,
        Width = 760,
        Height = 36,
        Text =
            "「보안 폴더 열기」는 ESP32 HMAC 후 BitLocker로 볼륨을 엽니다. " +
            "마스터 키 파일이 비밀번호로 보호된 경우 아래에 입력하세요. " +
            "「저장」은 이 Windows 사용자 계정으로만 풀리는 형태로 PC에 보관합니다(다른 사용자·PC에서는 쓸 수 없음). " +
            "「검증」은 현재 입력으로 마스터 키 파일을 열 수 있는지 확인합니다.",
    };

    /// <summary>
    /// These four value labels are created and positioned by the AddRow local function in the
    /// constructor, not by an initializer. ApplyConfig and ClearConfigLabels overwrite them after
    /// every command.
    /// </summary>
    readonly Label _lblVhdValue;
    readonly Label _lblDriveValue;
    readonly Label _lblConnValue;
    readonly Label _lblVaultValue;
    /// <summary>
    /// The Top of 0 is only provisional; the constructor moves this label below the password row
    /// once the running y coordinate is known.
    /// </summary>
    readonly Label _lblLastMessage = new()
    {
        Left = 16,
        Top = 0,
        Width = 760,
        Height = 36,
        ForeColor = SystemColors.GrayText,
    };

    readonly Button _refreshBtn;
    readonly TextBox _txtMasterPwd;
    readonly Button _btnVerifyMasterPwd;
    readonly Button _btnSaveMasterPwd;
    readonly Button _openBtn;
    readonly Button _closeBtn;
    readonly TabControl _tabs;
    /// <summary>
    /// This is a Form shown as a non-top-level child inside the wizard tab. SaveSettingsAsync asks
    /// it to reread the VHD path after settings are written.
    /// </summary>
    readonly VhdWizardForm _inlineWizard;
    readonly TextBox _txtSetVhd;
    readonly Button _btnBrowseVhdSet;
    readonly ComboBox _cmbSetDrive;
    readonly TextBox _txtSetCom;
    readonly NumericUpDown _numSetBaud;
    readonly TextBox _txtSetMaster;
    readonly Button _btnBrowseMasterSet;
    readonly NumericUpDown _numSetAutoLock;
    readonly TextBox _txtSetLogDir;
    readonly Button _btnSaveSettings;
    readonly Button _btnReloadSettingsFile;

    public MainForm()
    {
        Text = "Dravonix VHD Secure Folder";
        Width = 820;
        Height = 700;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _tabs = new TabControl { Dock = DockStyle.Fill };
        var tabMain = new TabPage("메인");
        var tabWizard = new TabPage("VHD 마법사");
        var tabSettings = new TabPage("설정");
        _tabs.TabPages.Add(tabMain);
        _tabs.TabPages.Add(tabWizard);
        _tabs.TabPages.Add(tabSettings);
        Controls.Add(_tabs);

        var mainPanel = new Panel { Dock = DockStyle.Fill };
        tabMain.Controls.Add(mainPanel);
        mainPanel.Controls.Add(_lblHint);

        // y is the running top coordinate of the main tab. Each AddRow call advances it by 26, so
        // the four rows sit at 56, 82, 108 and 134, and the password row lands at 160.
        var y = 56;

        // This local function captures mainPanel and y. It adds a fixed-width caption at x=16 and
        // an ellipsizing value label at x=140, then hands the value label back through the out
        // parameter so the readonly fields can be assigned inside the constructor.
        void AddRow(string caption, out Label valueLbl)
        {
            mainPanel.Controls.Add(new Label { Left = 16, Top = y, Width = 120, Height = 22, Text = caption });
            valueLbl = new Label { Left = 140, Top = y, Width = 640, Height = 22, AutoEllipsis = true };
            mainPanel.Controls.Add(valueLbl);
            y += 26;
        }

        AddRow("VHD", out _lblVhdValue);
        AddRow("드라이브", out _lblDriveValue);
        AddRow("연결", out _lblConnValue);
        AddRow("볼트", out _lblVaultValue);

        mainPanel.Controls.Add(new Label { Left = 16, Top = y, Width = 120, Height = 22, Text = "마스터 비밀번호" });
        // The -1 and -2 offsets on the textbox and buttons nudge them to line up visually with the
        // 22-pixel caption label on the same y.
        _txtMasterPwd = new TextBox
        {
            Left = 140,
            Top = y - 1,
            Width = 268,
            PasswordChar = '●',
            UseSystemPasswordChar = true,
        };
        mainPanel.Controls.Add(_txtMasterPwd);
        _btnVerifyMasterPwd = new Button { Left = 416, Top = y - 2, Width = 80, Text = "검증" };
        _btnVerifyMasterPwd.Click += (_, _) => VerifyMasterPassword();
        mainPanel.Controls.Add(_btnVerifyMasterPwd);
        _btnSaveMasterPwd = new Button { Left = 502, Top = y - 2, Width = 80, Text = "저장" };
        _btnSaveMasterPwd.Click += (_, _) => SaveMasterPasswordToDisk();
        mainPanel.Controls.Add(_btnSaveMasterPwd);
        var toolTip = new ToolTip();
        toolTip.SetToolTip(_btnVerifyMasterPwd, "설정의 마스터 키 파일을 지금 입력한 비밀번호로 열 수 있는지 확인합니다.");
        toolTip.SetToolTip(
            _btnSaveMasterPwd,
            "비밀번호를 DPAPI(현재 Windows 사용자)로 암호화해 이 PC에 저장합니다. 다음 실행 시 자동으로 채웁니다.");
        // Tracing the numbers: y goes from 160 to 186, so the message label sits at 192. Adding 48
        // puts the command buttons at 234, below the two-line message area.
        y += 26;
        _lblLastMessage.Top = y + 6;
        mainPanel.Controls.Add(_lblLastMessage);

        y += 48;
        _refreshBtn = new Button { Left = 16, Top = y, Width = 120, Text = "상태 새로고침" };
        // Each button runs the same RunCommandAsync path; only the command string differs.
        _refreshBtn.Click += async (_, _) => await RunCommandAsync("STATUS");
        _openBtn = new Button { Left = 148, Top = y, Width = 180, Text = "보안 폴더 열기" };
        _openBtn.Click += async (_, _) => await RunCommandAsync("OPEN");
        _closeBtn = new Button { Left = 338, Top = y, Width = 100, Text = "잠그기" };
        _closeBtn.Click += async (_, _) => await RunCommandAsync("CLOSE");

        mainPanel.Controls.Add(_refreshBtn);
        mainPanel.Controls.Add(_openBtn);
        mainPanel.Controls.Add(_closeBtn);

        var wizardLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(8),
        };
        wizardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tabWizard.Controls.Add(wizardLayout);
        // An embedded Form must have TopLevel turned off before it can be added to another
        // control's collection. Show is still required because a child form starts hidden.
        _inlineWizard = new VhdWizardForm
        {
            TopLevel = false,
            FormBorderStyle = FormBorderStyle.None,
            Dock = DockStyle.Fill,
        };
        wizardLayout.Controls.Add(_inlineWizard, 0, 0);
        _inlineWizard.Show();

        // There are four rows: the paths group, the save and reload buttons, and the ESP help text
        // all size to content, and the last percent row takes the remaining height.
        var settingsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 4,
        };
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        settingsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tabSettings.Controls.Add(settingsLayout);

        var gpPaths = new GroupBox
        {
            Text = "경로 및 장치 (appsettings.json → DravonixVhd)",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        var tblPaths = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 3,
            Dock = DockStyle.Top,
        };
        tblPaths.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        tblPaths.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tblPaths.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Tracks the next free row in the three-column grid. The columns are a fixed caption
        // column, a stretching field column and an auto-sized browse button column; fields without
        // a button span the last two columns.
        var rowPaths = 0;

        _txtSetVhd = new TextBox { Dock = DockStyle.Fill, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        _btnBrowseVhdSet = new Button { Text = "찾아보기…", AutoSize = true };
        _btnBrowseVhdSet.Click += (_, _) => BrowseVhdSavePath();
        tblPaths.Controls.Add(new Label { Text = "VHD 경로", AutoSize = true, Anchor = AnchorStyles.Left }, 0, rowPaths);
        tblPaths.Controls.Add(_txtSetVhd, 1, rowPaths);
        tblPaths.Controls.Add(_btnBrowseVhdSet, 2, rowPaths);
        rowPaths++;

        _cmbSetDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
        // This adds 26 items from A: to Z:, so an item's index equals its letter minus 'A'.
        // LoadSettingsFieldsFromOptions relies on that when it falls back to index 5.
        for (var c = 'A'; c <= 'Z'; c++)
            _cmbSetDrive.Items.Add(c + ":");
        tblPaths.Controls.Add(new Label { Text = "드라이브 문자", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_cmbSetDrive, 1, rowPaths);
        tblPaths.SetColumnSpan(_cmbSetDrive, 2);
        rowPaths++;

        _txtSetCom = new TextBox { Width = 120 };
        tblPaths.Controls.Add(new Label { Text = "ESP COM 포트", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_txtSetCom, 1, rowPaths);
        tblPaths.SetColumnSpan(_txtSetCom, 2);
        rowPaths++;

        // These bounds matter later: LoadSettingsFieldsFromOptions clamps configured values into
        // Minimum..Maximum, because assigning an out-of-range Value to a NumericUpDown throws.
        _numSetBaud = new NumericUpDown
        {
            Minimum = 1200,
            Maximum = 921600,
            Value = 115200,
            Width = 100,
        };
        tblPaths.Controls.Add(new Label { Text = "UART 보드레이트", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_numSetBaud, 1, rowPaths);
        tblPaths.SetColumnSpan(_numSetBaud, 2);
        rowPaths++;

        _txtSetMaster = new TextBox { Dock = DockStyle.Fill };
        _btnBrowseMasterSet = new Button { Text = "찾아보기…", AutoSize = true };
        _btnBrowseMasterSet.Click += (_, _) => BrowseMasterKeyPath();
        tblPaths.Controls.Add(new Label { Text = "마스터 키 파일", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_txtSetMaster, 1, rowPaths);
        tblPaths.Controls.Add(_btnBrowseMasterSet, 2, rowPaths);
        rowPaths++;

        _numSetAutoLock = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 1440,
            Value = 10,
            Width = 80,
        };
        tblPaths.Controls.Add(new Label { Text = "자동 잠금(분)", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_numSetAutoLock, 1, rowPaths);
        tblPaths.SetColumnSpan(_numSetAutoLock, 2);
        rowPaths++;

        _txtSetLogDir = new TextBox { Dock = DockStyle.Fill };
        tblPaths.Controls.Add(new Label { Text = "로그 폴더", AutoSize = true }, 0, rowPaths);
        tblPaths.Controls.Add(_txtSetLogDir, 1, rowPaths);
        tblPaths.SetColumnSpan(_txtSetLogDir, 2);
        rowPaths++;

        var tipLog = new ToolTip();
        tipLog.SetToolTip(_txtSetLogDir, "비우면 실행 파일 옆 logs 폴더를 사용합니다.");

        gpPaths.Controls.Add(tblPaths);
        settingsLayout.Controls.Add(gpPaths, 0, 0);

        var rowButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4),
        };
        _btnSaveSettings = new Button { Text = "설정 저장", Width = 120 };
        _btnSaveSettings.Click += async (_, _) => await SaveSettingsAsync();
        _btnReloadSettingsFile = new Button { Text = "파일에서 다시 불러오기", AutoSize = true };
        _btnReloadSettingsFile.Click += async (_, _) => await ReloadSettingsFromDiskAsync();
        rowButtons.Controls.Add(_btnSaveSettings);
        rowButtons.Controls.Add(_btnReloadSettingsFile);
        settingsLayout.Controls.Add(rowButtons, 0, 1);

        // Trailing directory separators are removed so the path shown in the cd example ends with
        // the folder name. scriptsRoot, by contrast, is built with Path.Combine from the untrimmed
        // base.
        var serviceBase = AppContext.BaseDirectory.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar);
        var scriptsRoot = System.IO.Path.Combine(AppContext.BaseDirectory, "scripts");
        var gpEsp = new GroupBox
        {
            Text = "ESP — HMAC 검증 / 마스터 키 주입 (앱 밖에서 실행)",
            Dock = DockStyle.Top,
            Height = 280,
            Padding = new Padding(10),
        };
        var txtEsp = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = new Font("Segoe UI", 9f),
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Window,
            TabStop = false,
            Text =
                "이 앱이 켜져 있으면 ESP용 COM 포트가 사용 중이라 스크립트가 실패할 수 있습니다.\r\n"
                + "다른 시리얼 모니터도 닫으세요.\r\n\r\n"
                + "【마스터 키 파일·비밀번호】\r\n"
                + "아래 스크립트는 마스터 키 파일을 Windows DPAPI(기본 --provision)로만 읽습니다.\r\n"
                + "사용자 비밀번호로 암호화한 마스터 파일(DRAVONIX envelope)은 이 PowerShell 경로로는 열 수 없습니다.\r\n"
                + "ESP NVS에 넣을 32바이트 16진수는 provision 시 콘솔에 한 번 출력되므로, 비밀번호 파일을 쓰는 경우에도 그 값을 따로 안전하게 보관하세요.\r\n"
                + "메인 화면 「마스터 비밀번호」저장은 이 앱 UI 전용이며 스크립트와는 무관합니다.\r\n"
                + "BitLocker용 64 hex(--print-bitlocker-hex)와 ESP용 32바이트 hex는 서로 다릅니다.\r\n\r\n"
                + "1) 이 앱을 완전히 종료합니다.\r\n"
                + "2) DravonixVhd 서비스를 쓰는 경우에도 COM을 잡고 있을 수 있으면 서비스를 중지합니다.\r\n"
                + "3) PowerShell을 관리자로 연 뒤 아래를 실행합니다 (경로는 이 PC 기준).\r\n\r\n"
                + "스크립트 폴더:\r\n" + scriptsRoot + "\r\n\r\n"
                + "예시:\r\n"
                + "cd \"" + serviceBase + "\"\r\n"
                + ".\\scripts\\Verify-Esp-HmacMatch.ps1\r\n"
                + ".\\scripts\\Reinject-EspMasterKey.ps1\r\n\r\n"
                + "COM 포트·InstallDir는 스크립트 매개변수(-ComPort, -InstallDir 등)로 바꿀 수 있습니다.",
        };
        gpEsp.Controls.Add(txtEsp);
        settingsLayout.Controls.Add(gpEsp, 0, 2);

        var rowFillSettings = new Panel { Dock = DockStyle.Fill };
        settingsLayout.Controls.Add(rowFillSettings, 0, 3);

        // The fields are filled from the config file before the stored password is restored. A
        // cached password only replaces the empty textbox when TryLoad succeeds.
        LoadSettingsFieldsFromOptions();
        if (StoredMasterPassword.TryLoad(out var cachedMp))
            _txtMasterPwd.Text = cachedMp;

        // The getter reads the textbox at call time, not now, so later edits are picked up. It
        // trims the text and returns null for blank input, so callers see null instead of an empty
        // string.
        Program.MasterPasswordGetter = () =>
        {
            var t = _txtMasterPwd.Text.Trim();
            return t.Length == 0 ? null : t;
        };

        // Clearing the box and nulling the getter on close stops Program from calling back into a
        // closed form's textbox.
        FormClosed += (_, _) =>
        {
            _txtMasterPwd.Clear();
            Program.MasterPasswordGetter = null;
        };

        // The first STATUS request runs when the window loads, so the labels are populated without
        // a click.
        Load += async (_, _) => await RunCommandAsync("STATUS");
    }

    /// <summary>
    /// Loads the master key file named in the saved configuration, not in the unsaved settings
    /// fields, and reports through message boxes only. Any exception from Load, such as a wrong
    /// password, is shown as a failure.
    /// </summary>
    void VerifyMasterPassword()
    {
        var opts = AppConfig.Load();
        var store = new MasterKeyStore(opts.MasterKeyFile);
        if (!store.Exists)
        {
            MessageBox.Show(
                this,
                "마스터 키 파일이 없습니다: " + opts.MasterKeyFile,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // This uses the same trim-and-null rule as the getter in the constructor, so the
            // result matches what the vault session would receive.
            var material = store.Load(() =>
            {
                var t = _txtMasterPwd.Text.Trim();
                return t.Length == 0 ? null : t;
            });
            try
            {
                MessageBox.Show(
                    this,
                    "검증 성공: 마스터 키 파일을 현재 비밀번호(또는 DPAPI 전용 파일인 경우 빈 입력)로 열 수 있습니다.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            finally
            {
                // The loaded key material is zeroed in a finally block, so it is wiped even if
                // showing the success dialog throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "검증 실패: " + ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Whitespace-only input counts as empty. After confirmation, an empty box deletes the stored
    /// copy instead of saving a blank one. Non-blank input is saved trimmed.
    /// </summary>
    void SaveMasterPasswordToDisk()
    {
        var pass = _txtMasterPwd.Text;
        if (string.IsNullOrWhiteSpace(pass))
        {
            if (MessageBox.Show(
                    this,
                    "입력란이 비어 있습니다. 이 PC에 저장해 둔 마스터 비밀번호 캐시를 삭제할까요?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            StoredMasterPassword.Delete();
            MessageBox.Show(this, "저장된 캐시를 삭제했습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            StoredMasterPassword.Save(pass.Trim());
            MessageBox.Show(
                this,
                "이 Windows 사용자 계정으로만 복호화되는 형태로 저장했습니다. 다른 로그온 사용자나 다른 PC에서는 사용할 수 없습니다.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "저장 실패: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void BrowseVhdSavePath()
    {
        // CheckFileExists is off, so a path for a VHD that does not exist yet can be chosen. The
        // dialog is seeded with only the file name of the current path, or secure.vhd when the
        // field is blank.
        using var dlg = new OpenFileDialog
        {
            Title = "VHD 파일 선택",
            Filter = "VHD (*.vhd)|*.vhd|모든 파일|*.*",
            CheckFileExists = false,
            FileName = string.IsNullOrWhiteSpace(_txtSetVhd.Text)
                ? "secure.vhd"
                : System.IO.Path.GetFileName(_txtSetVhd.Text.Trim()),
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtSetVhd.Text = dlg.FileName;
    }

    void BrowseMasterKeyPath()
    {
        // Unlike the VHD browser, this dialog requires the key file to already exist.
        using var dlg = new OpenFileDialog
        {
            Title = "마스터 키 파일",
            Filter = "모든 파일|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtSetMaster.Text = dlg.FileName;
    }

    /// <summary>
    /// Copies the configuration file into the settings controls, substituting defaults for missing
    /// values. Example: DriveLetter "e:" is trimmed to "e", cut to one character and uppercased to
    /// "E", which matches item "E:" at index 4. A blank value becomes F, and an unmatched value
    /// selects index 5, which is "F:".
    /// </summary>
    void LoadSettingsFieldsFromOptions()
    {
        var o = AppConfig.Load();
        _txtSetVhd.Text = o.VhdPath ?? "";
        var drvNorm = string.IsNullOrWhiteSpace(o.DriveLetter)
            ? "F"
            : o.DriveLetter.Trim().TrimEnd(':').Substring(0, 1).ToUpperInvariant();
        var idx = _cmbSetDrive.Items.IndexOf(drvNorm + ":");
        _cmbSetDrive.SelectedIndex = idx >= 0 ? idx : 5;
        _txtSetCom.Text = o.Esp32SerialPort ?? "COM5";
        // Clamping keeps the assignment from throwing. For example, a stored baud rate of 0
        // becomes 1200 and an auto-lock of 5000 minutes becomes 1440.
        _numSetBaud.Value = Math.Clamp(o.Esp32BaudRate, (int)_numSetBaud.Minimum, (int)_numSetBaud.Maximum);
        _txtSetMaster.Text = o.MasterKeyFile ?? "";
        _numSetAutoLock.Value = Math.Clamp(o.AutoLockIdleMinutes, (int)_numSetAutoLock.Minimum, (int)_numSetAutoLock.Maximum);
        _txtSetLogDir.Text = o.LogDirectory ?? "";
    }

    /// <summary>
    /// Builds a fresh options object from the controls with every text trimmed. The drive is stored
    /// as a bare uppercase letter, without the colon shown in the combo box.
    /// </summary>
    DravonixVhdOptions BuildOptionsFromSettingsFields()
    {
        // When nothing is selected, it falls back to "F:", so the result becomes "F".
        var drvRaw = _cmbSetDrive.SelectedItem?.ToString()?.Trim() ?? "F:";
        var drv = drvRaw.TrimEnd(':').Substring(0, 1).ToUpperInvariant();
        return new DravonixVhdOptions
        {
            VhdPath = _txtSetVhd.Text.Trim(),
            DriveLetter = drv,
            Esp32SerialPort = _txtSetCom.Text.Trim(),
            Esp32BaudRate = (int)_numSetBaud.Value,
            MasterKeyFile = _txtSetMaster.Text.Trim(),
            AutoLockIdleMinutes = (int)_numSetAutoLock.Value,
            LogDirectory = _txtSetLogDir.Text.Trim(),
        };
    }

    /// <summary>
    /// Validation returns happen inside the try block, so SetMainBusy(false) in finally still
    /// re-enables the controls after a warning.
    /// </summary>
    async Task SaveSettingsAsync()
    {
        try
        {
            SetMainBusy(true);
            var opts = BuildOptionsFromSettingsFields();
            if (string.IsNullOrWhiteSpace(opts.VhdPath))
            {
                MessageBox.Show(this, "VHD 경로를 입력하세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(opts.Esp32SerialPort))
            {
                MessageBox.Show(this, "COM 포트를 입력하세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The order is: write the file, reinitialize logging with the new directory, refresh
            // the wizard's path, then decide whether the live session may be reloaded.
            AppConfig.Save(opts);
            ClientFileLog.Initialize(opts.LogDirectory);
            _inlineWizard.ReloadVhdPathFromAppsettings();
            var vaultHeld = Program.Vault?.IsVaultUnlocked == true;
            // Because of the short-circuit, TryReloadVaultFromDisk is only attempted when the
            // vault is not unlocked. When it is unlocked, the new settings are only written to
            // disk and the user is told they apply after locking.
            bool reloaded = !vaultHeld && Program.TryReloadVaultFromDisk();
            if (vaultHeld)
            {
                MessageBox.Show(
                    this,
                    "appsettings.json에 저장했습니다. 볼트가 열려 있어 세션 설정은 잠금 후 「파일에서 다시 불러오기」를 누르거나 앱을 다시 시작해야 적용됩니다.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (reloaded)
            {
                MessageBox.Show(this, "저장했고 설정을 반영했습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                await RunCommandAsync("STATUS").ConfigureAwait(true);
            }
            else
            {
                MessageBox.Show(this, "저장했습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                await RunCommandAsync("STATUS").ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    /// <summary>
    /// Always resets the fields from disk first. It reloads the session and refreshes status only
    /// when the vault is not unlocked; otherwise it only refreshes status.
    /// </summary>
    async Task ReloadSettingsFromDiskAsync()
    {
        try
        {
            SetMainBusy(true);
            LoadSettingsFieldsFromOptions();
            if (Program.Vault?.IsVaultUnlocked == true)
            {
                MessageBox.Show(
                    this,
                    "필드만 디스크 값으로 되돌렸습니다. 볼트가 열려 있으면 세션은 잠금 후에야 다시 로드됩니다.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                await RunCommandAsync("STATUS").ConfigureAwait(true);
            }
            else
            {
                Program.TryReloadVaultFromDisk();
                await RunCommandAsync("STATUS").ConfigureAwait(true);
            }
        }
        finally
        {
            SetMainBusy(false);
        }
    }

    /// <summary>
    /// Disables the five main-tab command controls for the duration of the call and re-enables them
    /// in finally. When called from SaveSettingsAsync, this finally turns those five back on before
    /// the caller's SetMainBusy(false) runs.
    /// </summary>
    async Task RunCommandAsync(string cmd)
    {
        _refreshBtn.Enabled = false;
        _openBtn.Enabled = false;
        _closeBtn.Enabled = false;
        _btnVerifyMasterPwd.Enabled = false;
        _btnSaveMasterPwd.Enabled = false;
        try
        {
            var vault = Program.Vault;
            // A null Program.Vault means no session exists, so the labels get a placeholder
            // instead of stale values.
            if (vault == null)
            {
                _lblLastMessage.Text = "내부 오류: 볼트 세션이 초기화되지 않았습니다.";
                ClearConfigLabels("(초기화 오류)");
                return;
            }

            var response = await vault.ExecuteAsync(cmd);
            ApplyConfig(response);
            // A failed response gets an error prefix, and a non-null State is appended in
            // brackets. For example, failure with message X and state Locked shows the prefix,
            // then X, then "  [Locked]".
            _lblLastMessage.Text = (response.Success ? "" : "오류: ") + response.Message +
                                   (response.State != null ? $"  [{response.State}]" : "");
        }
        catch (Exception ex)
        {
            // UI-level exceptions are written to the client log with the command name before being
            // shown. The value labels are blanked so they do not keep values from an earlier
            // response.
            ClientFileLog.Write($"Command={cmd} UI exception={ex.GetType().Name} msg={ex.Message}");
            _lblLastMessage.Text = "명령 실패: " + ex.Message;
            ClearConfigLabels("(오류)");
        }
        finally
        {
            _refreshBtn.Enabled = true;
            _openBtn.Enabled = true;
            _closeBtn.Enabled = true;
            _btnVerifyMasterPwd.Enabled = true;
            _btnSaveMasterPwd.Enabled = true;
        }
    }

    void ClearConfigLabels(string placeholder)
    {
        _lblVhdValue.Text = placeholder;
        _lblDriveValue.Text = placeholder;
        _lblConnValue.Text = placeholder;
        _lblVaultValue.Text = placeholder;
    }

    /// <summary>
    /// Tolerates a response without Config by showing a placeholder. The drive is normalized so
    /// that both "E" and "E:" display as "E:", and a missing letter shows a dash.
    /// </summary>
    void ApplyConfig(PipeResponse r)
    {
        if (r.Config == null)
        {
            ClearConfigLabels("(설정 없음)");
            return;
        }

        var c = r.Config;
        _lblVhdValue.Text = c.VhdPath;
        _lblDriveValue.Text = string.IsNullOrEmpty(c.DriveLetter) ? "—" : c.DriveLetter.TrimEnd(':') + ":";
        _lblConnValue.Text = c.Esp32SerialPort + "  ·  " + (c.Esp32PortPresent ? "포트 인식됨" : "포트 없음");
        // The vault label prefers the state inside Config, falls back to the response's top-level
        // State, and shows a dash when both are empty.
        _lblVaultValue.Text = !string.IsNullOrEmpty(c.VaultState) ? c.VaultState : (r.State ?? "—");
    }

    /// <summary>
    /// Toggles the ten interactive controls used on the main and settings tabs. This is a wider set
    /// than RunCommandAsync covers, and it includes the password textbox.
    /// </summary>
    void SetMainBusy(bool busy)
    {
        _refreshBtn.Enabled = !busy;
        _openBtn.Enabled = !busy;
        _closeBtn.Enabled = !busy;
        _btnSaveSettings.Enabled = !busy;
        _btnReloadSettingsFile.Enabled = !busy;
        _btnBrowseVhdSet.Enabled = !busy;
        _btnBrowseMasterSet.Enabled = !busy;
        _txtMasterPwd.Enabled = !busy;
        _btnVerifyMasterPwd.Enabled = !busy;
        _btnSaveMasterPwd.Enabled = !busy;
    }
}
