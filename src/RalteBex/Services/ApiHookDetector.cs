using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RalteBex.Core;
using RalteBex.Models;

namespace RalteBex.Services;

public partial class ApiHookDetector : IDisposable
{
    private readonly ILogger<ApiHookDetector> _logger;
    private readonly SecurityConfiguration _config;
    private readonly ThreatDetector _threatDetector;
    private bool _isDisposed;
    private static readonly string[] CriticalApis = new[]
    {
        "kernel32.dll!CreateRemoteThread",
        "kernel32.dll!WriteProcessMemory",
        "kernel32.dll!VirtualAllocEx",
        "kernel32.dll!VirtualProtectEx",
        "ntdll.dll!NtCreateThreadEx",
        "ntdll.dll!NtWriteVirtualMemory",
        "user32.dll!SetWindowsHookEx",
        "user32.dll!SetWinEventHook"
    };

#if WINDOWS
    [DllImport("kernel32.dll")]
    private static extern bool ReadProcessMemory(
        IntPtr hProcess,
        IntPtr lpBaseAddress,
        [Out] byte[] lpBuffer,
        int dwSize,
        out int lpNumberOfBytesRead);
#endif

    [DllImport("dbghelp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SymInitialize(
        IntPtr hProcess,
        string UserSearchPath,
        bool fInvadeProcess);

    [DllImport("dbghelp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SymCleanup(IntPtr hProcess);

    public event EventHandler<ThreatEvent>? ThreatDetected;

    private readonly Dictionary<int, ProcessApiSnapshot> _processSnapshots = new();
    private readonly object _snapshotLock = new();

    public ApiHookDetector(
        ILogger<ApiHookDetector> logger,
        SecurityConfiguration config,
        ThreatDetector threatDetector)
    {
        _logger = logger;
        _config = config;
        _threatDetector = threatDetector;
    }

    public Task StartMonitoringAsync(CancellationToken cancellationToken)
    {
        if (!_config.EnableApiHookDetection)
        {
            _logger.LogInformation("API hook detection is disabled");
            return Task.CompletedTask;
        }

        _logger.LogInformation("Starting API hook detection...");

        _ = Task.Run(async () =>
        {
            await PeriodicApiVerificationAsync(cancellationToken);
        }, cancellationToken);

        _logger.LogInformation("API hook detection started");
        return Task.CompletedTask;
    }

    public Task RegisterProcessAsync(int processId, string processName)
    {
        if (!_config.EnableApiHookDetection)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                var snapshot = CreateApiSnapshot(process);
                
                lock (_snapshotLock)
                {
                    _processSnapshots[processId] = snapshot;
                }

                _logger.LogDebug("API snapshot created for process: PID={ProcessId}, Name={ProcessName}",
                    processId, processName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to create API snapshot: PID={ProcessId}", processId);
            }
        });
    }

    public Task UnregisterProcessAsync(int processId)
    {
        return Task.Run(() =>
        {
            lock (_snapshotLock)
            {
                _processSnapshots.Remove(processId);
            }
        });
    }

    private ProcessApiSnapshot CreateApiSnapshot(Process process)
    {
        var snapshot = new ProcessApiSnapshot
        {
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            LastVerified = DateTime.Now
        };

        try
        {
            foreach (ProcessModule module in process.Modules)
            {
                try
                {
                    var entryPointAddress = module.EntryPointAddress;
                    var buffer = new byte[16];
                    int bytesRead;

                    if (ReadProcessMemory(process.Handle, entryPointAddress, buffer, buffer.Length, out bytesRead) &&
                        bytesRead == buffer.Length)
                    {
                        var apiKey = $"{module.ModuleName}!EntryPoint";
                        snapshot.ApiFunctions[apiKey] = buffer;
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error creating API snapshot: PID={ProcessId}", process.Id);
        }

        return snapshot;
    }

    private async Task PeriodicApiVerificationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                await Task.Delay(_config.MonitoringIntervalMs * 10, cancellationToken);
                await VerifyProcessApisAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic API verification");
                await Task.Delay(5000, cancellationToken);
            }
        }
    }

    private async Task VerifyProcessApisAsync(CancellationToken cancellationToken)
    {
        var snapshots = new List<ProcessApiSnapshot>();
        lock (_snapshotLock)
        {
            snapshots.AddRange(_processSnapshots.Values);
        }

        foreach (var snapshot in snapshots)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                if (_config.AllowedThreatProcesses.Contains(snapshot.ProcessName, StringComparer.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("API hooking detected but process is whitelisted: {ProcessName} (PID={ProcessId})",
                        snapshot.ProcessName, snapshot.ProcessId);
                    
                    using var whitelistedProcess = Process.GetProcessById(snapshot.ProcessId);
                    var whitelistedSnapshot = CreateApiSnapshot(whitelistedProcess);
                    
                    lock (_snapshotLock)
                    {
                        if (_processSnapshots.ContainsKey(snapshot.ProcessId))
                        {
                            _processSnapshots[snapshot.ProcessId] = whitelistedSnapshot;
                        }
                    }
                    continue;
                }

                using var process = Process.GetProcessById(snapshot.ProcessId);
                var currentSnapshot = CreateApiSnapshot(process);

                foreach (var kvp in snapshot.ApiFunctions)
                {
                    if (currentSnapshot.ApiFunctions.TryGetValue(kvp.Key, out var currentBytes))
                    {
                        if (currentBytes.Length == 0)
                            continue;

                        if (currentBytes[0] == 0xE9 || currentBytes[0] == 0xE8)
                        {
                            if (!CompareApiBytes(kvp.Value, currentBytes))
                            {
                                var threat = new ThreatEvent
                                {
                                    Type = ThreatType.ApiHooking,
                                    Severity = ThreatSeverity.High,
                                    ProcessName = snapshot.ProcessName,
                                    ProcessId = snapshot.ProcessId,
                                    Description = $"API hooking detected: {kvp.Key}",
                                    Details = $"First byte: 0x{currentBytes[0]:X2}",
                                    Blocked = true
                                };

                                ThreatDetected?.Invoke(this, threat);

                                _logger.LogWarning("API hooking detected: PID={ProcessId}, API={Api}",
                                    snapshot.ProcessId, kvp.Key);
                            }
                        }
                    }
                }

                lock (_snapshotLock)
                {
                    if (_processSnapshots.ContainsKey(snapshot.ProcessId))
                    {
                        _processSnapshots[snapshot.ProcessId] = currentSnapshot;
                    }
                }
            }
            catch (ArgumentException)
            {
                lock (_snapshotLock)
                {
                    _processSnapshots.Remove(snapshot.ProcessId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error verifying APIs: PID={ProcessId}", snapshot.ProcessId);
            }
        }
    }

    private bool CompareApiBytes(byte[] oldBytes, byte[] newBytes)
    {
        if (oldBytes.Length != newBytes.Length)
            return false;

        for (int i = 0; i < oldBytes.Length; i++)
        {
            if (oldBytes[i] != newBytes[i])
                return false;
        }
        return true;
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;

        lock (_snapshotLock)
        {
            _processSnapshots.Clear();
        }
    }

    private class ProcessApiSnapshot
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public Dictionary<string, byte[]> ApiFunctions { get; set; } = new();
        public DateTime LastVerified { get; set; }
    }
}
