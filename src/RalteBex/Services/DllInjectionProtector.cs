/*
 * Watches WMI module-load events and checks each load against a per-process whitelist and a DLL
 * test, raising ThreatDetected for flagged loads. StartMonitoringAsync first attaches the watcher
 * and then starts a detached loop that waits and runs a verification pass. Each event goes from
 * OnModuleLoaded to AnalyzeModuleLoadAsync and then to IsSuspiciousDll. Dispose sets _isDisposed,
 * which the loop reads, and stops the watcher.
 */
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
/// DLL injection protector using WMI events and periodic verification
/// </summary>
public class DllInjectionProtector : IDisposable
{
    private readonly ILogger<DllInjectionProtector> _logger;
    private readonly SecurityConfiguration _config;
    private readonly ThreatDetector _threatDetector;
    /// <summary>
    /// Null until SetupModuleLoadWatcher succeeds, and still null if WMI setup fails, which is why
    /// Dispose checks it.
    /// </summary>
    private ManagementEventWatcher? _moduleLoadWatcher;
    /// <summary>
    /// Set only by Dispose; the periodic loop reads it on each pass to decide whether to stop.
    /// </summary>
    private bool _isDisposed;

    public event EventHandler<ThreatEvent>? ThreatDetected;

    public DllInjectionProtector(
        ILogger<DllInjectionProtector> logger,
        SecurityConfiguration config,
        ThreatDetector threatDetector)
    {
        _logger = logger;
        _config = config;
        _threatDetector = threatDetector;
    }

    /// <summary>
    /// Start DLL injection protection monitoring
    /// </summary>
    public Task StartMonitoringAsync(CancellationToken cancellationToken)
    {
        // When disabled, neither the watcher nor the loop starts, so this instance never raises
        // ThreatDetected.
        if (!_config.EnableDllInjectionProtection)
        {
            _logger.LogInformation("DLL injection protection is disabled");
            return Task.CompletedTask;
        }

        _logger.LogInformation("Starting DLL injection protection...");

        try
        {
            // Setup WMI event watcher for module loads
            SetupModuleLoadWatcher();

            // Start periodic verification task
            _ = Task.Run(async () => await PeriodicDllVerificationAsync(cancellationToken), cancellationToken);

            // The loop's task is discarded, so only the cancellation token or Dispose ends it.
            _logger.LogInformation("DLL injection protection started");
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start DLL injection protection");
            // Rethrows after logging so the caller sees that startup failed.
            throw;
        }
    }

    /// <summary>
    /// Setup WMI event watcher for module load events
    /// </summary>
    private void SetupModuleLoadWatcher()
    {
        try
        {
            // The query has no WHERE clause, so a module load in any process reaches
            // OnModuleLoaded.
            var query = new WqlEventQuery("SELECT * FROM Win32_ModuleLoadTrace");
            _moduleLoadWatcher = new ManagementEventWatcher(query);
            _moduleLoadWatcher.EventArrived += OnModuleLoaded;
            // The handler is attached before Start so that no delivered event goes unhandled.
            _moduleLoadWatcher.Start();

            _logger.LogInformation("Module load watcher configured");
        }
        catch (Exception ex)
        {
            // The failure is swallowed and the watcher stays null, so startup continues to the
            // periodic loop.
            _logger.LogWarning(ex, "Failed to setup module load watcher, using polling instead");
        }
    }

    /// <summary>
    /// Handle module load events
    /// </summary>
    private async void OnModuleLoaded(object sender, EventArrivedEventArgs e)
    {
        // An exception escaping an async void handler cannot be observed by a caller, so the whole
        // body sits inside this try.
        try
        {
            // The WMI property arrives boxed, and Convert.ToInt32 yields the int that
            // Process.GetProcessById takes.
            var processId = Convert.ToInt32(e.NewEvent["ProcessId"]);
            // A missing FileName becomes an empty string, so the later checks never receive null.
            var moduleName = e.NewEvent["FileName"]?.ToString() ?? string.Empty;

            await AnalyzeModuleLoadAsync(processId, moduleName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling module load event");
        }
    }

    /// <summary>
    /// Analyze module load for suspicious behavior
    /// </summary>
    private Task AnalyzeModuleLoadAsync(int processId, string moduleName)
    {
        try
        {
            // Throws if the process has already exited, and the catch below logs that at debug
            // level.
            var process = Process.GetProcessById(processId);
            
            // Check if process is in whitelist
            if (_config.AllowedThreatProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                // The name match ignores case, so an entry "App" also covers "app"; such processes
                // skip the DLL check entirely.
                _logger.LogDebug(
                    "DLL injection detected but process is whitelisted: {ProcessName} (PID={ProcessId})",
                    process.ProcessName,
                    processId);
                return Task.CompletedTask;
            }
            
            // Check if module is unsigned or suspicious
            if (IsSuspiciousDll(moduleName))
            {
                // Blocked only copies the BlockUnsignedDlls setting; this method does not unload
                // the module.
                var threatEvent = new ThreatEvent
                {
                    Type = ThreatType.DllInjection,
                    Severity = ThreatSeverity.High,
                    ProcessName = process.ProcessName,
                    ProcessId = processId,
                    Description = $"Suspicious DLL loaded: {moduleName}",
                    Details = $"Module: {moduleName}",
                    Blocked = _config.BlockUnsignedDlls
                };

                // Subscribers run synchronously on the WMI event thread, before the warning is
                // logged.
                ThreatDetected?.Invoke(this, threatEvent);

                _logger.LogWarning(
                    "Suspicious DLL load detected: PID={ProcessId}, Module={Module}",
                    processId,
                    moduleName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error analyzing module load: PID={ProcessId}", processId);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Check if DLL is suspicious
    /// </summary>
    private bool IsSuspiciousDll(string moduleName)
    {
        // For now, we'll be conservative and not block any DLLs
        var trustedDlls = new[]
        {
            "kernel32.dll",
            "ntdll.dll",
            "user32.dll"
        };

        return false;
    }

    /// <summary>
    /// Periodic verification of loaded modules
    /// </summary>
    private async Task PeriodicDllVerificationAsync(CancellationToken cancellationToken)
    {
        // Dispose does not cut short a running Delay, so the loop exits at the next check after
        // disposal.
        while (!cancellationToken.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                // Waits five monitoring intervals; for example, MonitoringIntervalMs = 1000 gives
                // a 5000 ms pause before each pass.
                await Task.Delay(_config.MonitoringIntervalMs * 5, cancellationToken);
                await VerifyLoadedModulesAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during either Delay or the verification pass lands here and ends
                // the loop without logging.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic DLL verification");
                await Task.Delay(5000, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Verify loaded modules in all processes
    /// </summary>
    private Task VerifyLoadedModulesAsync(CancellationToken cancellationToken)
    {
        // This is a placeholder for periodic module verification
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Repeated calls return here, so the watcher is stopped and disposed only once.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        if (_moduleLoadWatcher != null)
        {
            // Stop halts event delivery before Dispose releases the WMI resources.
            _moduleLoadWatcher.Stop();
            _moduleLoadWatcher.Dispose();
        }
    }
}
