/*
 * Logs each reported threat and, for those marked Blocked, holds it by process ID until a user
 * decision arrives through HandleThreatResponse. That decision removes the pending entry, then
 * either terminates the process or adds its name to the configuration's allowed list and saves it.
 * HandleThreatAsync must record a PID before HandleThreatResponse is called for it; otherwise the
 * response is rejected with false. The pending dictionary is the only state the two public methods
 * share, and a single lock guards it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RalteBex.Models;

namespace RalteBex.Core;

/// <summary>
/// Handles threat detection responses including notification and blocking.
/// </summary>
public class ThreatResponse
{
    private readonly ILogger<ThreatResponse> _logger;
    private readonly SecurityConfiguration _config;
    
    // Track pending threats waiting for user confirmation
    private readonly Dictionary<int, ThreatEvent> _pendingThreats = new();
    /// <summary>
    /// Needed because HandleThreatAsync writes on a thread-pool thread while HandleThreatResponse
    /// may run on any other thread.
    /// </summary>
    private readonly object _pendingThreatsLock = new();

    public ThreatResponse(ILogger<ThreatResponse> logger, SecurityConfiguration config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Handles a detected threat including logging and optional blocking.
    /// </summary>
    public async Task<bool> HandleThreatAsync(ThreatEvent threat)
    {
        // Work runs on the thread pool; the returned task yields false only if logging or storing
        // throws.
        return await Task.Run(() =>
        {
            try
            {
                _logger.LogWarning("Threat detected: Type={Type}, Severity={Severity}, Process={ProcessName}, PID={ProcessId}, Blocked={Blocked}", 
                    threat.Type, threat.Severity, threat.ProcessName, threat.ProcessId, threat.Blocked);

                // If this is a blocked threat, store it until the user confirms
                if (threat.Blocked)
                {
                    lock (_pendingThreatsLock)
                    {
                        // The indexer overwrites rather than adds, so two events for PID 1234
                        // leave one entry holding the later threat.
                        _pendingThreats[threat.ProcessId] = threat;
                    }
                    
                    // Notify that a threat needs user confirmation
                    _logger.LogWarning(
                        "⚠️ Threat pending user confirmation: Type={Type}, PID={ProcessId}, Name={ProcessName}",
                        threat.Type, threat.ProcessId, threat.ProcessName);
                    
                    // Both this path and the unblocked path report success; only the catch below
                    // yields false.
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling threat: PID={ProcessId}", threat.ProcessId);
                return false;
            }
        });
    }

    /// <summary>
    /// Handles user response to a threat alert.
    /// </summary>
    public bool HandleThreatResponse(int processId, bool shouldBlock)
    {
        lock (_pendingThreatsLock)
        {
            if (!_pendingThreats.TryGetValue(processId, out var threat))
            {
                _logger.LogWarning("No pending threat found for PID={ProcessId}", processId);
                return false;
            }

            // Removing the entry before acting means a second response for the same PID finds
            // nothing and returns false.
            _pendingThreats.Remove(processId);

            if (shouldBlock)
            {
                _logger.LogCritical(
                    "🚨 USER CONFIRMED BLOCK: Type={Type}, PID={ProcessId}, Name={ProcessName}",
                    threat.Type, threat.ProcessId, threat.ProcessName);
                
                // Actually block the threat by terminating the process
                return TerminateProcess(processId);
            }
            else
            {
                // User allowed the process - add to whitelist and save
                if (!string.IsNullOrEmpty(threat.ProcessName) && 
                    !_config.AllowedThreatProcesses.Contains(threat.ProcessName, StringComparer.OrdinalIgnoreCase))
                {
                    // The case-insensitive check above keeps "App.exe" and "app.exe" from both
                    // being listed; a null or empty name is never added or saved.
                    _config.AllowedThreatProcesses.Add(threat.ProcessName);
                    // Persists the allowed list so the choice outlives this run; the whole branch
                    // runs while still holding the lock.
                    _config.Save();
                    _logger.LogInformation(
                        "✅ USER ALLOWED and added to whitelist: Type={Type}, PID={ProcessId}, Name={ProcessName}",
                        threat.Type, threat.ProcessId, threat.ProcessName);
                }
                else
                {
                    _logger.LogInformation(
                        "✅ USER ALLOWED: Type={Type}, PID={ProcessId}, Name={ProcessName}",
                        threat.Type, threat.ProcessId, threat.ProcessName);
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Blocks a detected threat by terminating the process for process-level threat types.
    /// </summary>
    private bool BlockThreat(ThreatEvent threat)
    {
        try
        {
            // Only these three process-level types lead to termination; every other type returns
            // true without doing anything.
            switch (threat.Type)
            {
                case ThreatType.UnauthorizedProcess:
                case ThreatType.ProcessInjection:
                case ThreatType.MemoryTampering:
                    _logger.LogCritical("🚨 TERMINATING THREAT: Type={Type}, PID={ProcessId}, Name={ProcessName}, Details={Details}", 
                        threat.Type, threat.ProcessId, threat.ProcessName, threat.Details);
                    
                    // Terminate the malicious process
                    return TerminateProcess(threat.ProcessId);

                default:
                    return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to block threat: PID={ProcessId}", threat.ProcessId);
            return false;
        }
    }

    /// <summary>
    /// Terminates a process by its ID.
    /// </summary>
    private bool TerminateProcess(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this ID, which the
            // handler below counts as already terminated.
            using var process = Process.GetProcessById(processId);
            _logger.LogInformation("Terminating process: PID={ProcessId}, Name={ProcessName}", processId, process.ProcessName);
            
            process.Kill();
            // Waits up to 5000 ms for exit, but its result is not checked, so success is logged
            // once Kill returns.
            process.WaitForExit(5000);
            
            _logger.LogInformation("Process terminated successfully: PID={ProcessId}", processId);
            return true;
        }
        catch (ArgumentException)
        {
            // Process already terminated
            _logger.LogDebug("Process already terminated: PID={ProcessId}", processId);
            return true;
        }
        catch (Exception ex)
        {
            // Any other failure, such as Kill being refused for the target process, is logged and
            // reported as false.
            _logger.LogError(ex, "Failed to terminate process: PID={ProcessId}", processId);
            return false;
        }
    }
}
