/*
 * Runs a background service that loads the security configuration and builds a threat detector and
 * a responder. It then starts four monitors (process, DLL injection, memory and API hook), and all
 * of them share that configuration and detector. Each monitor's ThreatDetected event goes first to
 * the responder and then to an IPC notification. The IPC channel is created only after all four
 * monitors have started, so a threat raised earlier is still handled but not sent, because _ipc is
 * null. The process monitor's start and stop events register and unregister processes with the
 * memory and API hook components. Over IPC the service reports its status, lists protected
 * processes and changes the security level, saving the configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalteBex.Core;
using RalteBex.Models;
using RalteBex.Services;

namespace RalteBex;

public class DravonixSecurityWindowsService : BackgroundService
{
    private readonly ILogger<DravonixSecurityWindowsService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private SecurityConfiguration? _config;
    private ThreatDetector? _threatDetector;
    internal ThreatResponse? _threatResponse;
    private ProcessMonitor? _processMonitor;
    private DllInjectionProtector? _dllProtector;
    private MemoryProtector? _memoryProtector;
    private ApiHookDetector? _apiHookDetector;
    private SecurityServiceIpc? _ipc;
    /// <summary>
    /// Counts blocked threats raised by the process monitor. The handlers of the other three
    /// monitors leave it unchanged.
    /// </summary>
    private int _threatsBlocked = 0;
    /// <summary>
    /// Timestamp of the latest blocked process-monitor threat. It stays DateTime.MinValue until the
    /// first one.
    /// </summary>
    private DateTime _lastThreat = DateTime.MinValue;

    public DravonixSecurityWindowsService(
        ILogger<DravonixSecurityWindowsService> logger,
        ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("RalteBex started");

            // Loaded before any component is built, because every component below takes this same
            // instance.
            _config = SecurityConfiguration.Load();
            _logger.LogInformation("Security configuration loaded");

            var detectorLogger = _loggerFactory.CreateLogger<ThreatDetector>();
            _threatDetector = new ThreatDetector(detectorLogger, _config);

            var responderLogger = _loggerFactory.CreateLogger<ThreatResponse>();
            _threatResponse = new ThreatResponse(responderLogger, _config);

            var processLogger = _loggerFactory.CreateLogger<ProcessMonitor>();
            _processMonitor = new ProcessMonitor(processLogger, _config, _threatDetector);
            // The responder is awaited before threat.Blocked is read, so the statistics reflect
            // the threat after it has been handled.
            _processMonitor.ThreatDetected += async (sender, threat) =>
            {
                await _threatResponse.HandleThreatAsync(threat);
                // Track threat statistics
                if (threat.Blocked)
                {
                    Interlocked.Increment(ref _threatsBlocked);
                    _lastThreat = threat.Timestamp;
                }
                // Needed because _ipc is assigned only after all four monitors have started.
                if (_ipc != null)
                    await _ipc.SendThreatNotificationAsync(threat);
            };
            // The handler is attached before monitoring starts, so threats raised at once still
            // reach the responder.
            await _processMonitor.StartMonitoringAsync(stoppingToken);

            var dllLogger = _loggerFactory.CreateLogger<DllInjectionProtector>();
            _dllProtector = new DllInjectionProtector(dllLogger, _config, _threatDetector);
            _dllProtector.ThreatDetected += async (sender, threat) =>
            {
                await _threatResponse.HandleThreatAsync(threat);
                if (_ipc != null)
                    await _ipc.SendThreatNotificationAsync(threat);
            };
            await _dllProtector.StartMonitoringAsync(stoppingToken);

            var memoryLogger = _loggerFactory.CreateLogger<MemoryProtector>();
            _memoryProtector = new MemoryProtector(memoryLogger, _config, _threatDetector);
            _memoryProtector.ThreatDetected += async (sender, threat) =>
            {
                await _threatResponse.HandleThreatAsync(threat);
                if (_ipc != null)
                    await _ipc.SendThreatNotificationAsync(threat);
            };
            await _memoryProtector.StartMonitoringAsync(stoppingToken);

            var apiLogger = _loggerFactory.CreateLogger<ApiHookDetector>();
            _apiHookDetector = new ApiHookDetector(apiLogger, _config, _threatDetector);
            _apiHookDetector.ThreatDetected += async (sender, threat) =>
            {
                await _threatResponse.HandleThreatAsync(threat);
                if (_ipc != null)
                    await _ipc.SendThreatNotificationAsync(threat);
            };
            await _apiHookDetector.StartMonitoringAsync(stoppingToken);

            // The IPC object is created last, so the _ipc null checks in the handlers above skip
            // notification until this point.
            var ipcLogger = _loggerFactory.CreateLogger<SecurityServiceIpc>();
            _ipc = new SecurityServiceIpc(ipcLogger);
            _ipc.SetService(this);
            // Subscribed after the configuration has loaded, so HandleSetSecurityLevel can assume
            // _config is set.
            _ipc.CommandReceived += OnIpcCommandReceived;
            
            // The listener runs as a fire-and-forget task so that ExecuteAsync can go on wiring
            // events and then wait.
            _ = Task.Run(async () =>
            {
                await _ipc.StartListeningAsync(stoppingToken);
            }, stoppingToken);

            // These handlers are attached after the process monitor is already running, so only
            // ProcessStarted and ProcessStopped events raised from here on reach the memory and
            // API hook components.
            if (_processMonitor != null && _memoryProtector != null && _apiHookDetector != null)
            {
                _processMonitor.ProcessStarted += async (sender, processInfo) =>
                {
                    await _memoryProtector.RegisterProcessAsync(processInfo.ProcessId, processInfo.ProcessName);
                    await _apiHookDetector.RegisterProcessAsync(processInfo.ProcessId, processInfo.ProcessName);
                };

                _processMonitor.ProcessStopped += async (sender, processId) =>
                {
                    await _memoryProtector.UnregisterProcessAsync(processId);
                    await _apiHookDetector.UnregisterProcessAsync(processId);
                };
            }

            _logger.LogInformation("All security components initialized");

            // Keeps ExecuteAsync alive until stop. When the token is cancelled, the delay throws
            // OperationCanceledException, which the catch below logs as an error and rethrows.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in security service");
            throw;
        }
    }

    /// <summary>
    /// Disposes the process monitor and the DLL protector before base.StopAsync cancels the
    /// stopping token.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Stopping RalteBex...");

            _processMonitor?.Dispose();
            _dllProtector?.Dispose();

            _logger.LogInformation("RalteBex stopped");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping service");
        }

        await base.StopAsync(cancellationToken);
    }
    
    /// <summary>
    /// Commands are matched case-sensitively. Any other command is only logged, and
    /// "GetSecurityStatus" does nothing here.
    /// </summary>
    private void OnIpcCommandReceived(object? sender, IpcCommand command)
    {
        _logger.LogInformation("IPC command received: {Command}", command.Command);
        
        switch (command.Command)
        {
            case "SetSecurityLevel":
                HandleSetSecurityLevel(command.Level);
                break;
            case "GetSecurityStatus":
                break;
        }
    }
    
    /// <summary>
    /// A null or empty level returns early. The match ignores case, so "full_secure" sets all five
    /// flags. "NORMAL" clears the three blocking flags but leaves memory protection and API hook
    /// detection as they were. Any other non-empty level changes no flag.
    /// </summary>
    private void HandleSetSecurityLevel(string? level)
    {
        if (string.IsNullOrEmpty(level)) return;
        
        _logger.LogInformation("Setting security level to: {Level}", level);
        
        if (level.Equals("FULL_SECURE", StringComparison.OrdinalIgnoreCase))
        {
            _config!.BlockUnknownProcesses = true;
            _config.BlockUnsignedDlls = true;
            _config.BlockMemoryWrites = true;
            _config.EnableMemoryProtection = true;
            _config.EnableApiHookDetection = true;
        }
        else if (level.Equals("NORMAL", StringComparison.OrdinalIgnoreCase))
        {
            _config!.BlockUnknownProcesses = false;
            _config.BlockUnsignedDlls = false;
            _config.BlockMemoryWrites = false;
        }
        
        // Reached for every non-empty level, including ones that match neither branch, so the
        // configuration is saved even when nothing changed.
        if (_config != null)
        {
            _config.Save();
            _logger.LogInformation("Security level updated: {Level}", level);
        }
    }
    
    /// <summary>
    /// Builds an anonymous object. SecurityLevel comes only from BlockUnknownProcesses, so it reads
    /// "FULL_SECURE" whenever that flag is true, whatever the other flags are.
    /// </summary>
    public object GetSecurityStatus()
    {
        int activeProcesses = 0;
        
        try
        {
            // Before the process monitor exists, this counts every running process instead. If
            // either call throws, the count stays 0.
            if (_processMonitor != null)
            {
                activeProcesses = _processMonitor.GetMonitoredProcesses().Count;
            }
            else
            {
                activeProcesses = System.Diagnostics.Process.GetProcesses().Length;
            }
        }
        catch {}
        
        return new
        {
            Status = "Active",
            ProtectedProcesses = activeProcesses,
            ThreatsBlocked = _threatsBlocked,
            LastThreat = _lastThreat,
            SecurityLevel = _config?.BlockUnknownProcesses == true ? "FULL_SECURE" : "NORMAL"
        };
    }
    
    /// <summary>
    /// Returns the running processes whose names match the configured names, ignoring case and a
    /// trailing ".exe". For example, "Notepad.EXE" becomes "Notepad" and matches ProcessName
    /// "notepad". A null configuration or a failed enumeration gives an empty list.
    /// </summary>
    public List<ProcessInfo> GetProtectedProcesses()
    {
        var result = new List<ProcessInfo>();
        
        if (_config != null)
        {
            try
            {
                _logger.LogDebug("GetProtectedProcesses: Config has {Count} protected process names", 
                    _config.ProtectedProcesses.Count);
                
                if (_config.ProtectedProcesses.Count > 0)
                {
                    _logger.LogDebug("Protected process names: {Names}", 
                        string.Join(", ", _config.ProtectedProcesses));
                }
                
                var processes = System.Diagnostics.Process.GetProcesses();
                _logger.LogDebug("GetProtectedProcesses: Found {Count} running processes", processes.Length);
                
                var normalizedProtected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pp in _config.ProtectedProcesses)
                {
                    var normalizedName = pp.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) 
                        ? pp.Substring(0, pp.Length - 4) 
                        : pp;
                    normalizedProtected.Add(normalizedName);
                }
                
                foreach (var p in processes)
                {
                    try
                    {
                        var processName = p.ProcessName;
                        var isProtected = normalizedProtected.Contains(processName) ||
                                        _config.ProtectedProcesses.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase);
                        
                        if (isProtected)
                        {
                            _logger.LogDebug("Found protected process: {ProcessName} (PID={ProcessId})", p.ProcessName, p.Id);
                            
                            // StartTime can throw for a process this account cannot open. The
                            // catch below then skips only that process.
                            var info = new ProcessInfo
                            {
                                ProcessId = p.Id,
                                ProcessName = p.ProcessName,
                                StartTime = p.StartTime
                            };
                            
                            // MainModule can also throw. That failure is swallowed so that the
                            // process is still listed without an image path.
                            try
                            {
                                info.ImagePath = p.MainModule?.FileName ?? string.Empty;
                            }
                            catch {}
                            
                            if (!string.IsNullOrEmpty(info.ImagePath) && File.Exists(info.ImagePath))
                            {
                                info.IsSigned = false;
                            }
                            
                            result.Add(info);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to get info for process: {ProcessName}", p.ProcessName);
                    }
                    finally
                    {
                        // Runs for every enumerated process, matched or not, so each Process
                        // handle is released.
                        p.Dispose();
                    }
                }
                
                _logger.LogInformation("GetProtectedProcesses: Returning {Count} protected processes", result.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting protected processes");
            }
        }
        else
        {
            _logger.LogWarning("GetProtectedProcesses: Config is null");
        }
        
        return result;
    }
}
