using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using DravonixVhd.Client.BitLocker;
using DravonixVhd.Client.Storage;
using DravonixVhd.Shared.Crypto;

namespace DravonixVhd.Client;

/// <summary>Creates the secure VHD: Initialize-SecureVhd.ps1 with the BitLocker password derived from the master key.</summary>
internal sealed class VhdWizardForm : Form
{
    readonly TextBox _txtVhd = new() { Left = 130, Top = 52, Width = 470 };
    /// <summary>
    /// Range is 64 MB to 2,097,152 MB (2 TB), with a default of 1024 MB.
    /// </summary>
    readonly NumericUpDown _numSizeMb = new() { Left = 130, Top = 82, Width = 100, Minimum = 64, Maximum = 2_097_152, Value = 1024 };
    readonly Label _lblDrive = new() { Left = 130, Top = 114, Width = 470, Height = 22 };
    readonly TextBox _txtMasterPwd = new() { Left = 130, Top = 140, Width = 268, UseSystemPasswordChar = true };
    readonly Button _btnCreate = new() { Left = 130, Top = 172, Width = 160, Text = "VHD 만들기" };
    readonly TextBox _txtLog = new()
    {
        Left = 16,
        Top = 208,
        Width = 740,
        Height = 300,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
    };

    public VhdWizardForm()
    {
        Text = "Dravonix VHD 마법사";
        Width = 800;
        Height = 560;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(new Label
        {
            Left = 16,
            Top = 8,
            Width = 740,
            Height = 40,
            Text = "BitLocker로 암호화된 VHD를 만듭니다(관리자). BitLocker 비밀번호는 마스터 키에서 유도한 64자리 hex이며, " +
                   "「보안 폴더 열기」가 같은 값으로 엽니다. 드라이브 문자는 설정(appsettings.json)의 값을 씁니다.",
        });
        AddRow("VHD 경로", 52, _txtVhd);
        var btnBrowse = new Button { Left = 608, Top = 50, Width = 90, Text = "찾아보기…" };
        btnBrowse.Click += (_, _) =>
        {
            using var dlg = new SaveFileDialog { Filter = "VHD (*.vhd)|*.vhd", FileName = Path.GetFileName(_txtVhd.Text.Trim()) };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _txtVhd.Text = dlg.FileName;
        };
        Controls.Add(btnBrowse);
        AddRow("크기(MB)", 84, _numSizeMb);
        AddRow("드라이브", 114, _lblDrive);
        AddRow("마스터 비밀번호", 142, _txtMasterPwd);
        // CreateVhdAsync catches its own exceptions, so this async void handler does not throw.
        _btnCreate.Click += async (_, _) => await CreateVhdAsync();
        Controls.Add(_btnCreate);
        Controls.Add(_txtLog);

        ReloadVhdPathFromAppsettings();
    }

    void AddRow(string caption, int top, Control field)
    {
        Controls.Add(new Label { Left = 16, Top = top, Width = 110, Height = 22, Text = caption });
        Controls.Add(field);
    }

    /// <summary>Takes the VHD path and drive letter from appsettings.json (after the settings tab saved it).</summary>
    public void ReloadVhdPathFromAppsettings()
    {
        var o = AppConfig.Load();
        _txtVhd.Text = o.VhdPath ?? "";
        // Accepts the setting with or without a colon: "E" and "E:" both display as "E:".
        _lblDrive.Text = o.DriveLetter.TrimEnd(':') + ":";
    }

    void Log(string line)
    {
        _txtLog.AppendText(line + Environment.NewLine);
        ClientFileLog.Write("WIZARD " + line);
    }

    async Task CreateVhdAsync()
    {
        var opts = AppConfig.Load();
        var vhd = _txtVhd.Text.Trim();
        var keys = new MasterKeyStore(opts.MasterKeyFile);
        if (vhd.Length == 0)
        {
            Log("VHD 경로를 입력하세요.");
            return;
        }

        // These checks run before the button is disabled, so their early returns need no
        // re-enable.
        if (!keys.Exists)
        {
            Log($"마스터 키 파일이 없습니다: {opts.MasterKeyFile}. 먼저 --provision 을 실행하세요.");
            return;
        }

        _btnCreate.Enabled = false;
        try
        {
            string hexPw;
            // This callback runs only when the key file is an envelope. Typed text wins over
            // Program.MasterPasswordGetter.
            var master = keys.Load(() =>
            {
                var t = _txtMasterPwd.Text.Trim();
                return t.Length > 0 ? t : Program.MasterPasswordGetter?.Invoke();
            });
            // The master key is zeroed right after derivation, even if derivation throws. Only
            // hexPw outlives this block.
            try
            {
                hexPw = DravonixVhdDerivation.DeriveBitLockerPasswordHex(master);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(master);
            }

            Log($"Initialize-SecureVhd.ps1 실행: vhd={vhd}, {_numSizeMb.Value} MB, drive={opts.DriveLetter}");
            // hexPw is passed apart from the argument string, so the log line above never contains
            // it. The drive letter is passed without its colon.
            var output = await BitLockerAutomation.RunScriptAsync(
                "Initialize-SecureVhd.ps1",
                $"-VhdPath \"{vhd}\" -SizeMB {_numSizeMb.Value} -DriveLetter {opts.DriveLetter.TrimEnd(':')}",
                hexPw,
                CancellationToken.None);
            Log(output);
            Log("완료: BitLocker VHD를 만들었습니다. 「보안 폴더 열기」로 엽니다.");
        }
        catch (Exception ex)
        {
            // A wrong master password from Load also lands here. The finally block re-enables the
            // button on every path.
            Log("실패: " + ex.Message);
        }
        finally
        {
            _btnCreate.Enabled = true;
        }
    }
}
