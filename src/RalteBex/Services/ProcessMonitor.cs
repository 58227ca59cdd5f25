/*
 * Tracks running processes in a PID-keyed map and hands them to a ThreatDetector. When monitoring
 * is enabled, StartMonitoringAsync starts WMI start and stop watchers, then records the processes
 * already running, then launches a background loop. Each interval, that loop re-reads every
 * tracked process and gives the stored and fresh snapshots to the detector. Start and stop events
 * add or remove entries and raise ProcessStarted, ProcessStopped and ThreatDetected, while the
 * initial scan only records entries. Writes to the map and copies of it go through _processLock
 * because callbacks, the scan and the loop can run on different threads.
 */
using Microsoft.Extensions.Logging;
using RalteBex.Models;
using RalteBex.Core;
using System.Diagnostics;
using System.Management;

namespace RalteBex.Services;

public class ProcessMonitor : IDisposable
{
    private readonly ILogger<ProcessMonitor> _logger;
    private readonly SecurityConfiguration _config;
    private readonly ThreatDetector _threatDetector;
    /// <summary>
    /// Holds the snapshot taken when a PID was first seen. A new start event for the same PID
    /// replaces it, and verification never updates it.
    /// </summary>
    private readonly Dictionary<int, ProcessInfo> _monitoredProcesses;
    private readonly object _processLock = new();
    private ManagementEventWatcher? _processStartWatcher;
    private ManagementEventWatcher? _processStopWatcher;
    /// <summary>
    /// Set by Dispose and read without the lock by the verification loop at the top of each
    /// iteration.
    /// </summary>
    private bool _isDisposed;

    public event EventHandler<ThreatEvent>? ThreatDetected;
    public event EventHandler<ProcessInfo>? ProcessStarted;
    public event EventHandler<int>? ProcessStopped;

    public ProcessMonitor(
        ILogger<ProcessMonitor> logger,
        SecurityConfiguration config,
        ThreatDetector threatDetector)
    {
        _logger = logger;
        _config = config;
        _threatDetector = threatDetector;
        _monitoredProcesses = new Dictionary<int, ProcessInfo>();
    }

    /// <summary>
    /// Returns once the watchers are running and the initial scan is done. The verification task is
    /// not awaited and runs until the token is cancelled or Dispose is called.
    /// </summary>
    public async Task StartMonitoringAsync(CancellationToken cancellationToken)
    {
        if (!_config.EnableProcessMonitoring)
        {
            _logger.LogInformation("Process monitoring is disabled");
            return;
        }

        _logger.LogInformation("Starting process monitoring...");

        // The watchers start before the scan so that a process launched during the scan is still
        // reported by a start event. If both the scan and the event record it, the later write to
        // the map wins.
        try
        {
            // WMI 이벤트 기반 모니터링 설정
            SetupWmiWatchers();

            // 초기 프로세스 스캔
            await ScanExistingProcessesAsync(cancellationToken);

            // 주기적 프로세스 검증 시작
            _ = Task.Run(async () => await PeriodicVerificationAsync(cancellationToken), cancellationToken);

            _logger.LogInformation("Process monitoring started successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start process monitoring");
            throw;
        }
    }

    private void SetupWmiWatchers()
    {
        try
        {
            // 프로세스 시작 감시
            var startQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
            // If creating or starting either watcher fails, the exception goes back to
            // StartMonitoringAsync, which logs it, rethrows it and skips the scan.
            _processStartWatcher = new ManagementEventWatcher(startQuery);
            _processStartWatcher.EventArrived += OnProcessStarted;
            _processStartWatcher.Start();

            // 프로세스 종료 감시
            var stopQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace");
            _processStopWatcher = new ManagementEventWatcher(stopQuery);
            _processStopWatcher.EventArrived += OnProcessStopped;
            _processStopWatcher.Start();

            _logger.LogInformation("WMI event watchers configured");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to setup WMI watchers: {Message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// async void matches the EventArrived delegate. The catch matters because an exception
    /// escaping an async void method is rethrown on the thread pool, where it can end the process.
    /// </summary>
    private async void OnProcessStarted(object sender, EventArrivedEventArgs e)
    {
        try
        {
            // Convert.ToInt32 unboxes the WMI number. A value above int.MaxValue throws
            // OverflowException, which the catch below logs.
            var processId = Convert.ToInt32(e.NewEvent["ProcessId"]);
            await HandleProcessStartAsync(processId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process start event");
        }
    }

    private async void OnProcessStopped(object sender, EventArrivedEventArgs e)
    {
        try
        {
            var processId = Convert.ToInt32(e.NewEvent["ProcessId"]);
            await HandleProcessStopAsync(processId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process stop event");
        }
    }

    /// <summary>
    /// The order is snapshot, store, raise ProcessStarted, then filter and analyze. An allowed
    /// process is therefore still tracked and reported as started but never reaches the detector. A
    /// null snapshot, for example from a process that exited first, ends the handling without an
    /// event.
    /// </summary>
    private async Task HandleProcessStartAsync(int processId)
    {
        try
        {
            var processInfo = await GetProcessInfoAsync(processId);
            if (processInfo == null)
                return;

            lock (_processLock)
            {
                _monitoredProcesses[processId] = processInfo;
            }

            ProcessStarted?.Invoke(this, processInfo);

            // 탐지 필터 (화이트리스트)
            if (_config.AllowedThreatProcesses.Contains(processInfo.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Threat detected but process is whitelisted: {ProcessName} (PID={ProcessId})", 
                    processInfo.ProcessName, processInfo.ProcessId);
                return;
            }

            // 위협 탐지
            var threat = await _threatDetector.AnalyzeProcessAsync(processInfo);
            if (threat != null)
            {
                // Handlers run inline on whichever thread resumed after the analysis await. An
                // exception thrown by a handler is caught and logged below.
                ThreatDetected?.Invoke(this, threat);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process start: PID={ProcessId}", processId);
        }
    }

    /// <summary>
    /// Nothing here is awaited, so it completes synchronously. Removing an unknown PID does
    /// nothing, and ProcessStopped is raised even for a PID that was never tracked.
    /// </summary>
    private async Task HandleProcessStopAsync(int processId)
    {
        try
        {
            lock (_processLock)
            {
                _monitoredProcesses.Remove(processId);
            }

            ProcessStopped?.Invoke(this, processId);
            _logger.LogDebug("Process stopped: PID={ProcessId}", processId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process stop: PID={ProcessId}", processId);
        }
    }

    /// <summary>
    /// Entries found here get no threat analysis and no ProcessStarted event. Cancellation stops
    /// the loop between processes and leaves a partial map.
    /// </summary>
    private async Task ScanExistingProcessesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var processes = Process.GetProcesses();
            _logger.LogInformation("Scanning {Count} existing processes", processes.Length);

            foreach (var process in processes)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    var processInfo = await GetProcessInfoAsync(process.Id);
                    if (processInfo != null)
                    {
                        lock (_processLock)
                        {
                            _monitoredProcesses[process.Id] = processInfo;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to get info for process: PID={ProcessId}", process.Id);
                }
            }

            // Count is read outside the lock, so entries added by concurrent start events may
            // already be included.
            _logger.LogInformation("Initial process scan completed: {Count} processes", _monitoredProcesses.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning existing processes");
        }
    }

    /// <summary>
    /// The loop waits before each pass, so the first check comes one interval after startup. After
    /// an unexpected error it also waits 5000 ms. If cancellation happens during that wait, the
    /// exception leaves the catch block and ends the task as cancelled instead of reaching the
    /// break.
    /// </summary>
    private async Task PeriodicVerificationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                await Task.Delay(_config.MonitoringIntervalMs, cancellationToken);
                await VerifyProcessesAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic verification");
                await Task.Delay(5000, cancellationToken); // 오류 시 5초 대기
            }
        }
    }

    /// <summary>
    /// Copying the values under the lock lets the slow WMI and hashing calls run without holding
    /// it, and start or stop events cannot disturb the enumeration.
    /// </summary>
    private async Task VerifyProcessesAsync(CancellationToken cancellationToken)
    {
        var processesToVerify = new List<ProcessInfo>();
        
        lock (_processLock)
        {
            processesToVerify.AddRange(_monitoredProcesses.Values);
        }

        foreach (var processInfo in processesToVerify)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                // 프로세스가 여전히 존재하는지 확인
                using var process = Process.GetProcessById(processInfo.ProcessId);
                
                // 프로세스 무결성 재검증
                var currentInfo = await GetProcessInfoAsync(processInfo.ProcessId);
                // The snapshot is null when, for example, the process exits between the two
                // lookups. The check is then skipped for this pass, and the entry is removed on a
                // later one.
                if (currentInfo != null)
                {
                    // The stored entry is never replaced, so each pass compares against the
                    // snapshot from first sight.
                    await _threatDetector.VerifyProcessIntegrityAsync(processInfo, currentInfo);
                }
            }
            catch (ArgumentException)
            {
                // 프로세스가 존재하지 않음
                lock (_processLock)
                {
                    _monitoredProcesses.Remove(processInfo.ProcessId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error verifying process: PID={ProcessId}", processInfo.ProcessId);
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool because the WMI queries and hashing block. If GetProcessById or
    /// reading StartTime throws, which StartTime can do for processes this one may not open, the
    /// whole call returns null and the PID is not tracked.
    /// </summary>
    private async Task<ProcessInfo?> GetProcessInfoAsync(int processId)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                var info = new ProcessInfo
                {
                    ProcessId = processId,
                    ProcessName = process.ProcessName,
                    StartTime = process.StartTime
                };

                // 파일 경로 및 해시
                try
                {
                    // CommandLine and ParentProcessId catch their own errors and are set before
                    // MainModule, so they survive when MainModule throws and ImagePath stays
                    // empty.
                    info.CommandLine = GetCommandLine(processId);
                    info.ParentProcessId = GetParentProcessId(processId);
                    info.ImagePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    // 권한이 없는 프로세스의 경우
                }

                // 파일 해시 및 서명 검증
                if (!string.IsNullOrEmpty(info.ImagePath) && File.Exists(info.ImagePath))
                {
                    info.FileHash = CalculateFileHash(info.ImagePath);
                    info.IsSigned = VerifyFileSignature(info.ImagePath);
                }

                // 설정 기반 플래그
                info.IsWhitelisted = _config.WhitelistedProcesses.Contains(info.ProcessName, StringComparer.OrdinalIgnoreCase);
                info.IsBlacklisted = _config.BlacklistedProcesses.Contains(info.ProcessName, StringComparer.OrdinalIgnoreCase);

                return info;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to get process info: PID={ProcessId}", processId);
                return null;
            }
        });
    }

    /// <summary>
    /// Runs a separate WMI query on each call, and the int PID makes the interpolated WQL hold only
    /// a number. It returns the first row's value, or empty when no row comes back, the value is
    /// null or the query throws.
    /// </summary>
    private string GetCommandLine(int processId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
            foreach (ManagementObject obj in searcher.Get())
            {
                return obj["CommandLine"]?.ToString() ?? string.Empty;
            }
        }
        catch
        {
            // 권한이 없는 경우 무시
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns 0 when no row comes back or the query throws, so a failure can't be told apart from
    /// a real parent PID of 0.
    /// </summary>
    private int GetParentProcessId(int processId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}");
            foreach (ManagementObject obj in searcher.Get())
            {
                return Convert.ToInt32(obj["ParentProcessId"]);
            }
        }
        catch
        {
            // 권한이 없는 경우 무시
        }
        return 0;
    }

    /// <summary>
    /// Returns the SHA-256 digest as Base64, so 32 bytes become a 44-character string. A file that
    /// can't be opened or read gives an empty string.
    /// </summary>
    private string CalculateFileHash(string filePath)
    {
        try
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            return Convert.ToBase64String(hash);
        }
        catch
        {
            return string.Empty;
        }
    }

    private bool VerifyFileSignature(string filePath)
    {
        return false;
    }

    /// <summary>
    /// Returns a new list so callers can enumerate it without the lock. The ProcessInfo objects
    /// inside are shared with the map, not copied.
    /// </summary>
    public List<ProcessInfo> GetMonitoredProcesses()
    {
        lock (_processLock)
        {
            return new List<ProcessInfo>(_monitoredProcesses.Values);
        }
    }

    /// <summary>
    /// Repeated calls return early. Setting _isDisposed first lets the verification loop exit at
    /// its next check, and stopping the watchers ends further start and stop events.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _processStartWatcher?.Stop();
        _processStartWatcher?.Dispose();
        _processStopWatcher?.Stop();
        _processStopWatcher?.Dispose();
        
        lock (_processLock)
        {
            _monitoredProcesses.Clear();
        }
    }
}
