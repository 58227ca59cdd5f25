using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalteBex.Core;
using RalteBex.Models;

namespace RalteBex.Services;

/// <summary>
/// Memory protector against code injection and tampering
/// </summary>
public partial class MemoryProtector : IDisposable
{
    private readonly ILogger<MemoryProtector> _logger;
    private readonly SecurityConfiguration _config;
    private readonly ThreatDetector _threatDetector;
    private readonly Dictionary<int, ProcessMemorySnapshot> _processSnapshots = new();
    private readonly object _snapshotLock = new();
    private bool _isDisposed;

#if WINDOWS
    // P/Invoke for memory reading
    [DllImport("kernel32.dll")]
    private static extern bool ReadProcessMemory(
        IntPtr hProcess,
        IntPtr lpBaseAddress,
        [Out] byte[] lpBuffer,
        int dwSize,
        out int lpNumberOfBytesRead);

    [DllImport("kernel32.dll")]
    private static extern bool VirtualQueryEx(
        IntPtr hProcess,
        IntPtr lpAddress,
        out MEMORY_BASIC_INFORMATION lpBuffer,
        uint dwLength);
#endif

    /// <summary>
    /// Memory region information returned by VirtualQueryEx
    /// </summary>
    private struct MEMORY_BASIC_INFORMATION
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// Memory snapshot of a process
    /// </summary>
    private class ProcessMemorySnapshot
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public Dictionary<IntPtr, byte[]> CodeSections { get; set; } = new();
        public DateTime LastVerified { get; set; }
    }

    public event EventHandler<ThreatEvent>? ThreatDetected;

    public MemoryProtector(
        ILogger<MemoryProtector> logger,
        SecurityConfiguration config,
        ThreatDetector threatDetector)
    {
        _logger = logger;
        _config = config;
        _threatDetector = threatDetector;
    }

    /// <summary>
    /// Start memory protection monitoring
    /// </summary>
    public Task StartMonitoringAsync(CancellationToken cancellationToken)
    {
        if (!_config.EnableMemoryProtection)
        {
            _logger.LogInformation("Memory protection is disabled");
            return Task.CompletedTask;
        }

        _logger.LogInformation("Starting memory protection...");

        // Start periodic memory verification
        _ = Task.Run(async () => await PeriodicMemoryVerificationAsync(cancellationToken), cancellationToken);

        _logger.LogInformation("Memory protection started");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Register a process for memory protection
    /// </summary>
    public Task RegisterProcessAsync(int processId, string processName)
    {
        if (!_config.EnableMemoryProtection)
        {
            return Task.CompletedTask;
        }

        // Check if process is excluded from memory protection
        if (_config.MemoryProtectionExcludedProcesses.Contains(processName, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogDebug(
                "Process excluded from memory protection: {ProcessName} (PID={ProcessId})",
                processName,
                processId);
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                var snapshot = CreateMemorySnapshot(process);
                lock (_snapshotLock)
                {
                    _processSnapshots[processId] = snapshot;
                }

                _logger.LogDebug(
                    "Memory snapshot created for process: PID={ProcessId}, Name={ProcessName}",
                    processId,
                    processName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to create memory snapshot: PID={ProcessId}", processId);
            }
        });
    }

    /// <summary>
    /// Unregister a process from memory protection
    /// </summary>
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

    /// <summary>
    /// Create memory snapshot of code sections
    /// </summary>
    private ProcessMemorySnapshot CreateMemorySnapshot(Process process)
    {
        var snapshot = new ProcessMemorySnapshot
        {
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            LastVerified = DateTime.Now
        };

        try
        {
            IntPtr address = IntPtr.Zero;
            while (true)
            {
                MEMORY_BASIC_INFORMATION mbi;
                int mbiSize = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));

                if (!VirtualQueryEx(process.Handle, address, out mbi, (uint)mbiSize))
                {
                    break;
                }

                // Only monitor executable memory regions
                if (mbi.State == 0x1000 && // MEM_COMMIT
                    (mbi.Protect == 0x20 || mbi.Protect == 0x40)) // PAGE_EXECUTE_READ or PAGE_EXECUTE_READWRITE
                {
                    // Read the whole code region for comparison
                    try
                    {
                        var size = (int)mbi.RegionSize;
                        if (size > 0 && size < 1024 * 1024) // Max 1MB
                        {
                            byte[] buffer = new byte[size];
                            if (ReadProcessMemory(process.Handle, mbi.BaseAddress, buffer, size, out int bytesRead))
                            {
                                if (bytesRead > 0)
                                {
                                    snapshot.CodeSections[mbi.BaseAddress] = buffer;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore read errors for individual regions
                    }
                }

                address = new IntPtr(mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64());

                if (address.ToInt64() >= 0x7FFFFFFFFFFF)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error creating memory snapshot: PID={ProcessId}", process.Id);
        }

        return snapshot;
    }

    /// <summary>
    /// Periodic verification of process memory
    /// </summary>
    private async Task PeriodicMemoryVerificationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                await Task.Delay(_config.MonitoringIntervalMs * 10, cancellationToken);
                await VerifyProcessMemoryAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic memory verification");
                await Task.Delay(5000, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Verify memory of all registered processes
    /// </summary>
    private async Task VerifyProcessMemoryAsync(CancellationToken cancellationToken)
    {
        var processesToVerify = new List<ProcessMemorySnapshot>();

        // Copy snapshots to avoid modification during iteration
        lock (_snapshotLock)
        {
            processesToVerify.AddRange(_processSnapshots.Values);
        }

        foreach (var snapshot in processesToVerify)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Skip excluded processes
            if (_config.MemoryProtectionExcludedProcesses.Contains(snapshot.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                lock (_snapshotLock)
                {
                    _processSnapshots.Remove(snapshot.ProcessId);
                }
                continue;
            }

            try
            {
                using var process = Process.GetProcessById(snapshot.ProcessId);

                // Create new snapshot
                var newSnapshot = CreateMemorySnapshot(process);

                // Compare memory
                foreach (var section in snapshot.CodeSections)
                {
                    var address = section.Key;
                    var oldMemory = section.Value;

                    if (newSnapshot.CodeSections.TryGetValue(address, out var newMemory))
                    {
                        if (!CompareMemory(oldMemory, newMemory))
                        {
                            // Memory has changed - check if process is whitelisted
                            var isWhitelisted = _config.AllowedThreatProcesses.Contains(snapshot.ProcessName, StringComparer.OrdinalIgnoreCase);
                            
                            _logger.LogDebug(
                                "Memory tampering detected for {ProcessName} (PID={ProcessId}), Whitelisted={Whitelisted}, AllowedProcesses={AllowedCount}",
                                snapshot.ProcessName,
                                snapshot.ProcessId,
                                isWhitelisted,
                                _config.AllowedThreatProcesses.Count);
                            
                            if (isWhitelisted)
                            {
                                _logger.LogDebug(
                                    "Memory tampering detected but process is whitelisted: {ProcessName} (PID={ProcessId})",
                                    snapshot.ProcessName,
                                    snapshot.ProcessId);
                            }
                            else
                            {
                                // CRITICAL: This is highly suspicious - code section modified
                                var filePath = string.Empty;
                                var commandLine = string.Empty;
                                var parentPid = 0;
                                
                                try
                                {
                                    commandLine = GetProcessCommandLine(snapshot.ProcessId);
                                    parentPid = GetParentProcessId(snapshot.ProcessId);
                                    filePath = process.MainModule?.FileName ?? string.Empty;
                                }
                                catch
                                {
                                    // Ignore errors getting additional info
                                }
                                
                                var threatEvent = new ThreatEvent
                                {
                                    Type = ThreatType.MemoryTampering,
                                    Severity = ThreatSeverity.High,
                                    ProcessName = snapshot.ProcessName,
                                    ProcessId = snapshot.ProcessId,
                                    Description = "Code section memory modified - POSSIBLE MALWARE",
                                    Details = $"Address: 0x{address.ToInt64():X}, Path: {filePath}, CommandLine: {commandLine}, ParentPID: {parentPid}",
                                    Blocked = true
                                };

                                _logger.LogWarning(
                                    "⚠️ CRITICAL: Memory tampering detected - PID={ProcessId}, Name={ProcessName}, Path={Path}, Address=0x{Address:X}, ParentPID={ParentPID}, CmdLine={CmdLine}",
                                    snapshot.ProcessId,
                                    snapshot.ProcessName,
                                    filePath,
                                    address.ToInt64(),
                                    parentPid,
                                    commandLine);

                                ThreatDetected?.Invoke(this, threatEvent);
                            }
                        }
                    }
                }

                // Update snapshot
                lock (_snapshotLock)
                {
                    if (_processSnapshots.ContainsKey(snapshot.ProcessId))
                    {
                        _processSnapshots[snapshot.ProcessId] = newSnapshot;
                    }
                }
            }
            catch (ArgumentException)
            {
                // Process terminated
                lock (_snapshotLock)
                {
                    _processSnapshots.Remove(snapshot.ProcessId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error verifying memory: PID={ProcessId}", snapshot.ProcessId);
            }
        }
    }

    /// <summary>
    /// Compare two memory blocks
    /// </summary>
    private bool CompareMemory(byte[] oldMemory, byte[] newMemory)
    {
        if (oldMemory.Length != newMemory.Length)
        {
            return false;
        }

        for (int i = 0; i < oldMemory.Length; i++)
        {
            if (oldMemory[i] != newMemory[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Get process command line via WMI
    /// </summary>
    private string GetProcessCommandLine(int processId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
            
            foreach (ManagementObject obj in searcher.Get())
            {
                return obj["CommandLine"]?.ToString() ?? string.Empty;
            }
        }
        catch
        {
            // Ignore errors
        }
        
        return string.Empty;
    }

    /// <summary>
    /// Get parent process ID via WMI
    /// </summary>
    private int GetParentProcessId(int processId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}");
            
            foreach (ManagementObject obj in searcher.Get())
            {
                return Convert.ToInt32(obj["ParentProcessId"]);
            }
        }
        catch
        {
            // Ignore errors
        }
        
        return 0;
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        lock (_snapshotLock)
        {
            _processSnapshots.Clear();
        }
    }
}
