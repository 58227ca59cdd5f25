/*
 * Entry point for the client: either a one-shot console action (provisioning a new master key, or
 * printing the derived BitLocker password), or the WinForms UI backed by a shared vault session.
 * Vault and _lifetimeCts are static so the forms can reach the session, and TryReloadVaultFromDisk
 * can rebuild it from current configuration. The UI path creates the lifetime token before the
 * first reload, so background monitoring starts. Exiting the UI cancels the token and disposes the
 * session.
 */
using System.Security.Cryptography;
using DravonixVhd.Client.Hardware;
using DravonixVhd.Client.Storage;
using DravonixVhd.Shared.Crypto;

namespace DravonixVhd.Client;

internal static class Program
{
    private static CancellationTokenSource? _lifetimeCts;

    internal static DravonixVhdVaultSession? Vault { get; private set; }

    /// <summary>
    /// Read through a lambda when a key load runs, not captured at construction, so the UI can set
    /// it after the session exists.
    /// </summary>
    internal static Func<string?>? MasterPasswordGetter { get; set; }

    /// <summary>Disposes the previous vault session and loads it again (e.g. master key file appeared after first launch).</summary>
    internal static bool TryReloadVaultFromDisk()
    {
        // Refuses to rebuild while unlocked, so a mounted vault is never left without the session
        // that tracks it.
        if (Vault?.IsVaultUnlocked == true)
        {
            return false;
        }

        Vault?.Dispose();
        Vault = null;
        var options = AppConfig.Load();
        ClientFileLog.Initialize(options.LogDirectory);
        var keys = new MasterKeyStore(options.MasterKeyFile);
        var esp = new Esp32SerialSession(options.Esp32SerialPort, options.Esp32BaudRate);
        Vault = new DravonixVhdVaultSession(options, keys, esp, () => MasterPasswordGetter?.Invoke());
        var cts = _lifetimeCts;
        // In CLI modes _lifetimeCts is null, so no watch loop starts; once the UI is shutting down
        // and the token is cancelled, a reload starts none either.
        if (cts is { IsCancellationRequested: false })
        {
            Vault.StartBackgroundMonitoring(_lifetimeCts!.Token);
        }

        return true;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Flags are checked in order, so --provision takes precedence over --print-bitlocker-hex
        // when both are given.
        if (args.Any(a => string.Equals(a, "--provision", StringComparison.OrdinalIgnoreCase)))
        {
            ClientFileLog.Initialize(AppConfig.Load().LogDirectory);
            ClientFileLog.Write("CLI --provision");
            Provision(encryptWithPassword: args.Any(a => string.Equals(a, "--encrypt-with-password", StringComparison.OrdinalIgnoreCase)));
            return;
        }

        if (args.Any(a => string.Equals(a, "--print-bitlocker-hex", StringComparison.OrdinalIgnoreCase)))
        {
            ClientFileLog.Initialize(AppConfig.Load().LogDirectory);
            ClientFileLog.Write("CLI --print-bitlocker-hex");
            PrintBitLockerHex();
            return;
        }

        ApplicationConfiguration.Initialize();

        using var lifetimeCts = new CancellationTokenSource();
        _lifetimeCts = lifetimeCts;

        ClientFileLog.Initialize(AppConfig.Load().LogDirectory);
        ClientFileLog.Write("DravonixVhd.Client UI starting.");
        TryReloadVaultFromDisk();

        try
        {
            if (args.Any(a => string.Equals(a, "--vhd-wizard", StringComparison.OrdinalIgnoreCase)))
            {
                Application.Run(new VhdWizardForm());
            }
            else
            {
                Application.Run(new MainForm());
            }
        }
        finally
        {
            // Cancelling ends the ESP32 watch loop before the session it polls is disposed.
            lifetimeCts.Cancel();
            Vault?.Dispose();
            Vault = null;
            _lifetimeCts = null;
            ClientFileLog.Write("DravonixVhd.Client UI exit.");
        }
    }

    private static void Provision(bool encryptWithPassword)
    {
        var options = AppConfig.Load();
        var keys = new MasterKeyStore(options.MasterKeyFile);
        string? pwd = null;
        if (encryptWithPassword)
        {
            // Used only with --encrypt-with-password: the password is entered twice, and a
            // mismatch or fewer than 8 characters exits with code 1 before any key is generated.
            var p1 = ReadConsolePassword("새 마스터 비밀번호(8자 이상): ");
            var p2 = ReadConsolePassword("비밀번호 확인: ");
            if (!string.Equals(p1, p2, StringComparison.Ordinal))
            {
                Console.Error.WriteLine("비밀번호가 일치하지 않습니다.");
                Environment.Exit(1);
                return;
            }

            if (string.IsNullOrEmpty(p1) || p1.Length < 8)
            {
                Console.Error.WriteLine("비밀번호는 8자 이상이어야 합니다.");
                Environment.Exit(1);
                return;
            }

            pwd = p1;
        }

        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
        // The hex text is taken before the key bytes are wiped, because it is printed after saving
        // for loading into the ESP32.
        var hex = Convert.ToHexString(key);
        try
        {
            keys.Save(key, pwd);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        // An empty password label-reports DPAPI storage; otherwise the label names password-based
        // encryption.
        var modeLabel = string.IsNullOrEmpty(pwd) ? "DPAPI LocalMachine" : "사용자 비밀번호(PBKDF2+AES-GCM)";
        Console.WriteLine($"마스터 키 저장: {options.MasterKeyFile} ({modeLabel})");
        Console.WriteLine("ESP32 NVS에 동일한 32바이트 키를 넣으세요(16진수):");
        Console.WriteLine(hex);
        Console.WriteLine();
        Console.WriteLine("VHD 마법사용 BitLocker hex: DravonixVhd.Client --print-bitlocker-hex");
    }

    private static void PrintBitLockerHex()
    {
        var options = AppConfig.Load();
        var keys = new MasterKeyStore(options.MasterKeyFile);
        if (!keys.Exists)
        {
            Console.Error.WriteLine("Master key file missing. Run --provision first.");
            Environment.Exit(1);
            return;
        }

        // The prompt is passed as the getter, so it is shown only if Load asks for a password on a
        // password-protected file.
        var master = keys.Load(() => ReadConsolePassword("마스터 비밀번호(비밀번호 보호 파일일 때만 입력, 아니면 Enter): "));
        try
        {
            Console.WriteLine(DravonixVhdDerivation.DeriveBitLockerPasswordHex(master));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
        }
    }

    /// <summary>
    /// Echoes '*' for each printable key and ends on Enter. Backspace removes the last character
    /// and erases one asterisk; on an empty buffer it falls through and is ignored as a control
    /// character.
    /// </summary>
    private static string ReadConsolePassword(string prompt)
    {
        Console.Write(prompt);
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }

            if (key.Key == ConsoleKey.Backspace && sb.Length > 0)
            {
                sb.Length--;
                Console.Write("\b \b");
                continue;
            }

            if (!char.IsControl(key.KeyChar))
            {
                sb.Append(key.KeyChar);
                Console.Write('*');
            }
        }

        Console.WriteLine();
        return sb.ToString();
    }
}
