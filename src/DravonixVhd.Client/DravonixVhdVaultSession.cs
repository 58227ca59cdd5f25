/*
 * Gates access to a BitLocker-encrypted VHD behind a USB-serial ESP32 that must answer an HMAC
 * challenge keyed by the locally stored master key. Commands from ExecuteAsync reach OpenAsync or
 * CloseUserAsync, and a background watch loop and an idle timer reach CloseInternalAsync. All of
 * these take the one-slot _vaultGate before reading or changing _vaultUnlocked, so open and close
 * never overlap. Opening runs in a fixed order: ESP32 port present, VHD file present, master key
 * loaded, challenge verified, serial port released, then mount and unlock with a password derived
 * from the same master key. A successful open starts the auto-lock timer, and any successful close
 * cancels it.
 */
using System.IO.Ports;
using System.Security.Cryptography;
using DravonixVhd.Client.BitLocker;
using DravonixVhd.Client.Configuration;
using DravonixVhd.Client.Hardware;
using DravonixVhd.Client.Storage;
using DravonixVhd.Shared.Crypto;
using DravonixVhd.Shared.Ipc;

namespace DravonixVhd.Client;

/// <summary>User session: vault gate + BitLocker automation (no Windows service).</summary>
public sealed class DravonixVhdVaultSession : IDisposable
{
    /// <summary>
    /// Holds the VHD path, drive letter, serial port name, key file path and idle minutes that
    /// every command and snapshot reads.
    /// </summary>
    private readonly DravonixVhdOptions _options;
    private readonly MasterKeyStore _keys;
    /// <summary>
    /// Passed to MasterKeyStore.Load on each open; may be null or return null when the key file
    /// needs no password.
    /// </summary>
    private readonly Func<string?>? _getMasterPassword;
    /// <summary>
    /// One-slot gate that serialises open, user close and automatic close, so the unlocked flag and
    /// the mount state change together.
    /// </summary>
    private readonly SemaphoreSlim _vaultGate = new(1, 1);
    private readonly Esp32SerialSession _esp32;
    private readonly BitLockerAutomation _bitLocker = new();
    /// <summary>
    /// Lock object guarding only _autoLockCts; it is separate from the async gate because the timer
    /// methods run synchronously.
    /// </summary>
    private readonly object _autoLockSync = new();
    private CancellationTokenSource? _autoLockCts;
    /// <summary>
    /// Volatile because the watch loop and IsVaultUnlocked read it without taking _vaultGate; it is
    /// written only while the gate is held.
    /// </summary>
    private volatile bool _vaultUnlocked;

    public bool IsVaultUnlocked => _vaultUnlocked;

    public DravonixVhdVaultSession(
        DravonixVhdOptions options,
        MasterKeyStore keys,
        Esp32SerialSession esp32,
        Func<string?>? getMasterPassword = null)
    {
        _options = options;
        _keys = keys;
        _getMasterPassword = getMasterPassword;
        _esp32 = esp32;
    }

    /// <summary>
    /// Fire-and-forget: the loop runs until stoppingToken is cancelled, and its task is not
    /// observed.
    /// </summary>
    public void StartBackgroundMonitoring(CancellationToken stoppingToken)
    {
        _ = Task.Run(() => Esp32DisconnectWatchLoopAsync(stoppingToken), stoppingToken);
    }

    public async Task<PipeResponse> ExecuteAsync(string command, CancellationToken cancellationToken = default)
    {
        // Without a key file no command is handled, not even PING; the reply still carries state
        // and config so a caller can show what is configured.
        if (!_keys.Exists)
        {
            return new PipeResponse
            {
                Success = false,
                Message = $"Master key missing: {_options.MasterKeyFile}. Run DravonixVhd.Client with --provision (Administrator).",
                State = GetState(),
                Config = BuildConfigSnapshot()
            };
        }

        // Normalises input, so " open " and "Open" both select OPEN.
        var cmd = command.Trim().ToUpperInvariant();
        PipeResponse response;
        try
        {
            response = cmd switch
            {
                "PING" => PipeOk("pong"),
                "STATUS" => PipeOk("OK"),
                "OPEN" => await OpenAsync(cancellationToken).ConfigureAwait(false),
                "CLOSE" => await CloseUserAsync(cancellationToken).ConfigureAwait(false),
                _ => PipeFail("Unknown command")
            };
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the current state and rethrown. This covers a key-load
            // failure or cancellation while waiting on the gate, which OpenAsync and
            // CloseUserAsync do not turn into a PipeFail.
            ClientFileLog.Write($"Command={cmd} success=False state={GetState()} exception={ex.GetType().Name} msg={ex.Message}");
            throw;
        }

        ClientFileLog.Write($"Command={cmd} success={response.Success} state={response.State} msg={response.Message}");
        return response;
    }

    private async Task Esp32DisconnectWatchLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Polls every 5 seconds; cancellation during the delay ends the loop instead of
                // surfacing an exception.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Acts only when the vault is unlocked and the configured port name has vanished from
            // the system port list. If a close fails, the state stays Unlocked and the next pass
            // retries.
            if (!_vaultUnlocked || IsEsp32Present())
            {
                continue;
            }

            try
            {
                // Uses CancellationToken.None so the lock and dismount is not abandoned halfway
                // when the app is stopping.
                await CloseInternalAsync("ESP32 disconnected", CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // best effort
            }
        }
    }

    private string GetState() => _vaultUnlocked ? "Unlocked" : "Locked";

    private PipeConfigSnapshot BuildConfigSnapshot() => new()
    {
        VhdPath = _options.VhdPath,
        DriveLetter = _options.DriveLetter,
        Esp32SerialPort = _options.Esp32SerialPort,
        Esp32PortPresent = IsEsp32Present(),
        VaultState = GetState()
    };

    private PipeResponse PipeOk(string message) => new()
    {
        Success = true,
        Message = message,
        State = GetState(),
        Config = BuildConfigSnapshot()
    };

    private PipeResponse PipeFail(string message) => new()
    {
        Success = false,
        Message = message,
        State = GetState(),
        Config = BuildConfigSnapshot()
    };

    /// <summary>
    /// Returns PipeFail for every expected failure; the gate is released in the outer finally on
    /// every path, including a thrown key-load exception.
    /// </summary>
    private async Task<PipeResponse> OpenAsync(CancellationToken ct)
    {
        await _vaultGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the gate, so two concurrent OPEN commands mount only once and the
            // second gets "Already open".
            if (_vaultUnlocked)
            {
                return PipeOk("Already open");
            }

            var espOk = IsEsp32Present();
            ClientFileLog.Write($"OPEN begin vhd={_options.VhdPath} drive={_options.DriveLetter} com={_options.Esp32SerialPort} espPresent={espOk}");
            if (!espOk)
            {
                return PipeFail("ESP32 serial port not present (USB?).");
            }

            if (string.IsNullOrWhiteSpace(_options.VhdPath) || !File.Exists(_options.VhdPath))
            {
                ClientFileLog.Write($"OPEN aborted: VHD file missing at '{_options.VhdPath}'");
                return PipeFail(
                    $"VHD not found: '{_options.VhdPath}'. Create it with the secure VHD wizard or Initialize-SecureVhd.ps1, or set DravonixVhd.VhdPath in appsettings.json next to this app.");
            }

            // Everything after this point sits in a try whose finally zeroes the key bytes,
            // whichever return is taken.
            var master = _keys.Load(_getMasterPassword);
            try
            {
                // A fresh random 32-byte challenge each time means a recorded ESP32 reply cannot
                // be replayed on a later open.
                var challenge = new byte[32];
                RandomNumberGenerator.Fill(challenge);
                byte[] espResponse;
                string hexPw;
                try
                {
                    ClientFileLog.Write("OPEN ESP serial opening for HMAC");
                    _esp32.Open();
                    ClientFileLog.Write("OPEN ESP sending HMAC challenge (0x01+32), waiting for response");
                    espResponse = await _esp32.ChallengeHmacAsync(challenge, ct).ConfigureAwait(false);
                    ClientFileLog.Write("OPEN ESP returned 32-byte HMAC response");
                }
                catch (Exception ex)
                {
                    // The port is closed on every failure path, so the next open can reacquire the
                    // COM port.
                    _esp32.ClosePort();
                    return PipeFail($"ESP32 auth failed: {ex.Message}");
                }

                var expected = DravonixVhdDerivation.HmacChallengeResponse(master, challenge);
                // Fixed-time comparison of the locally computed HMAC with the device reply. The
                // expected bytes are wiped before branching on the result.
                var match = CryptographicOperations.FixedTimeEquals(expected, espResponse);
                CryptographicOperations.ZeroMemory(expected);
                if (!match)
                {
                    ClientFileLog.Write(
                        "OPEN HMAC failed: ESP32 response does not match this PC master key. " +
                        "Run Verify-Esp-HmacMatch.ps1, then Reinject-EspMasterKey.ps1 from the same install as this app if needed.");
                    _esp32.ClosePort();
                    return PipeFail("HMAC verification failed.");
                }

                ClientFileLog.Write("OPEN HMAC OK, running mount script");
                ClientFileLog.Write("OPEN BitLocker: unlock uses 64-hex password derived from master key (no Windows password dialog).");

                // The serial port is released before any disk work starts and stays closed while
                // the vault is unlocked; presence is judged only from the port list.
                _esp32.ClosePort();
                ClientFileLog.Write("OPEN ESP serial port closed (COM released before disk operations)");

                // The BitLocker password is derived from the master key, so a key that passes the
                // HMAC check also opens the volume.
                hexPw = DravonixVhdDerivation.DeriveBitLockerPasswordHex(master);
                try
                {
                    ClientFileLog.Write($"OPEN starting Mount-DravonixVhdSecure.ps1 (vhd={_options.VhdPath}, drive={_options.DriveLetter})");
                    await _bitLocker.MountAndUnlockAsync(
                        _options.VhdPath,
                        _options.DriveLetter,
                        hexPw,
                        ct).ConfigureAwait(false);
                    ClientFileLog.Write("OPEN mount/BitLocker script finished OK");
                }
                catch (Exception ex)
                {
                    ClientFileLog.Write($"OPEN mount/BitLocker failed: {ex.Message}");
                    return PipeFail($"Mount/BitLocker failed: {ex.Message}");
                }

                // Set only after mount and unlock succeed, so a failed mount leaves the state
                // Locked and no timer running.
                _vaultUnlocked = true;
                ResetAutoLockTimer();
                try
                {
                    _bitLocker.OpenExplorer(_options.DriveLetter);
                    ClientFileLog.Write($"OPEN explorer launched for drive {_options.DriveLetter?.TrimEnd(':')}:\\");
                }
                catch (Exception ex)
                {
                    ClientFileLog.Write($"OPEN explorer launch failed (vault unlocked): {ex.Message}");
                    // A failed Explorer launch still reports success, because the volume is
                    // already mounted and unlocked.
                    return PipeOk($"Opened (explorer failed: {ex.Message})");
                }

                return PipeOk("Opened");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(master);
            }
        }
        finally
        {
            _vaultGate.Release();
        }
    }

    private async Task<PipeResponse> CloseUserAsync(CancellationToken ct)
    {
        await _vaultGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await CloseLockedAsync(ct, userInitiated: true).ConfigureAwait(false);
        }
        finally
        {
            _vaultGate.Release();
        }
    }

    /// <summary>
    /// Used by the disconnect watcher and the idle timer. The outcome is logged instead of
    /// returned, because neither caller has anyone to reply to.
    /// </summary>
    private async Task CloseInternalAsync(string reason, CancellationToken ct)
    {
        await _vaultGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var response = await CloseLockedCoreAsync(ct, userInitiated: false, autoReason: reason).ConfigureAwait(false);
            ClientFileLog.Write($"Auto-close success={response.Success} state={response.State} msg={response.Message}");
        }
        finally
        {
            _vaultGate.Release();
        }
    }

    private async Task<PipeResponse> CloseLockedAsync(CancellationToken ct, bool userInitiated)
        => await CloseLockedCoreAsync(ct, userInitiated, autoReason: null).ConfigureAwait(false);

    /// <summary>
    /// The caller must already hold _vaultGate. If lock or dismount throws, _vaultUnlocked stays
    /// true and the timer is left as it was.
    /// </summary>
    private async Task<PipeResponse> CloseLockedCoreAsync(CancellationToken ct, bool userInitiated, string? autoReason)
    {
        if (!_vaultUnlocked)
        {
            return PipeOk("Already closed");
        }

        try
        {
            await _bitLocker.LockAndDismountAsync(_options.VhdPath, _options.DriveLetter, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return PipeFail($"Close failed: {ex.Message}");
        }

        _vaultUnlocked = false;
        CancelAutoLockTimer();
        // Example: the watch loop passes "ESP32 disconnected" and the reply message becomes
        // "Auto-closed: ESP32 disconnected".
        var msg = userInitiated ? "Closed" : $"Auto-closed: {autoReason}";
        return PipeOk(msg);
    }

    private bool IsEsp32Present()
    {
        var ports = SerialPort.GetPortNames();
        // Case-insensitive match, so a configured "com3" matches a system "COM3".
        return ports.Contains(_options.Esp32SerialPort, StringComparer.OrdinalIgnoreCase);
    }

    private void ResetAutoLockTimer()
    {
        lock (_autoLockSync)
        {
            // Any earlier timer is cancelled first, so at most one idle countdown is pending.
            _autoLockCts?.Cancel();
            _autoLockCts?.Dispose();
            _autoLockCts = new CancellationTokenSource();
            // Values below 1 are raised to 1. Example: AutoLockIdleMinutes = 0 gives a one-minute
            // countdown.
            var minutes = Math.Max(1, _options.AutoLockIdleMinutes);
            var token = _autoLockCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(minutes), token).ConfigureAwait(false);
                    // Closes through the gate like any other close; if the vault was already
                    // closed, CloseLockedCoreAsync returns "Already closed" without touching the
                    // disk.
                    await CloseInternalAsync("Idle timeout", CancellationToken.None).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            }, token);
        }
    }

    private void CancelAutoLockTimer()
    {
        lock (_autoLockSync)
        {
            _autoLockCts?.Cancel();
            _autoLockCts?.Dispose();
            _autoLockCts = null;
        }
    }

    /// <summary>
    /// Releases the timer, serial session and gate; it does not run the lock and dismount path.
    /// </summary>
    public void Dispose()
    {
        CancelAutoLockTimer();
        _esp32.Dispose();
        _vaultGate.Dispose();
    }
}
