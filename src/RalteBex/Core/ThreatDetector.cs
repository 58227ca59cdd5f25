/*
 * Classifies a process snapshot by applying configuration-driven rules in a fixed order, returning
 * the first matching ThreatEvent or null. It also compares two snapshots of one process and logs
 * changes to the image path or file hash. Both methods run their synchronous checks on the thread
 * pool through Task.Run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RalteBex.Models;

namespace RalteBex.Core
{
    /// <summary>
    /// Threat Detection Engine - analyzes processes for malicious activity
    /// </summary>
    public class ThreatDetector
    {
        private readonly ILogger<ThreatDetector> _logger;
        private readonly SecurityConfiguration _config;

        public ThreatDetector(ILogger<ThreatDetector> logger, SecurityConfiguration config)
        {
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Analyze process for threats
        /// </summary>
        public async Task<ThreatEvent?> AnalyzeProcessAsync(ProcessInfo processInfo)
        {
            // The first matching rule wins. A blacklisted process is always Critical and blocked,
            // even if it is also whitelisted or signed.
            return await Task.Run(() =>
            {
                // Check blacklist
                if (processInfo.IsBlacklisted)
                {
                    return CreateThreatEvent(
                        ThreatType.UnauthorizedProcess,
                        ThreatSeverity.Critical,
                        processInfo,
                        "Process is in blacklist",
                        shouldBlock: true);
                }

                // Check for unknown unsigned processes
                if (_config.BlockUnknownProcesses && !processInfo.IsWhitelisted && !processInfo.IsSigned)
                {
                    return CreateThreatEvent(
                        ThreatType.UnauthorizedProcess,
                        ThreatSeverity.Medium,
                        processInfo,
                        "Unknown unsigned process",
                        shouldBlock: _config.BlockUnknownProcesses);
                }

                // Check for unsigned processes among the protected ones
                if (_config.BlockUnsignedDlls && !processInfo.IsSigned)
                {
                    if (_config.ProtectedProcesses.Contains(processInfo.ProcessName, StringComparer.OrdinalIgnoreCase))
                    {
                        return CreateThreatEvent(
                            ThreatType.UnauthorizedProcess,
                            ThreatSeverity.High,
                            processInfo,
                            "Unsigned process accessing protected resource",
                            shouldBlock: _config.BlockUnsignedDlls);
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Verify process integrity
        /// </summary>
        public async Task VerifyProcessIntegrityAsync(ProcessInfo oldInfo, ProcessInfo newInfo)
        {
            await Task.Run(() =>
            {
                // This method only logs; nothing is returned or blocked. Paths are compared with
                // ordinal string equality, so a change in letter case alone is reported.
                if (oldInfo.ImagePath != newInfo.ImagePath)
                {
                    _logger.LogWarning("Process image path changed: PID={ProcessId}, Old={OldPath}, New={NewPath}",
                        oldInfo.ProcessId, oldInfo.ImagePath, newInfo.ImagePath);
                }

                // Hashes are compared only when both snapshots have one, so a missing hash on
                // either side is never reported as a change.
                if (!string.IsNullOrEmpty(oldInfo.FileHash) && !string.IsNullOrEmpty(newInfo.FileHash))
                {
                    if (oldInfo.FileHash != newInfo.FileHash)
                    {
                        _logger.LogWarning("Process file hash changed: PID={ProcessId}, ProcessName={ProcessName}",
                            oldInfo.ProcessId, oldInfo.ProcessName);
                    }
                }
            });
        }

        private ThreatEvent CreateThreatEvent(ThreatType type, ThreatSeverity severity,
            ProcessInfo processInfo, string description, bool shouldBlock)
        {
            // BlockReason repeats the description only for blocking events and is null otherwise.
            // Details reads "ImagePath: " followed by the path, then ", Signed: True" or ",
            // Signed: False".
            return new ThreatEvent
            {
                Type = type,
                Severity = severity,
                ProcessName = processInfo.ProcessName,
                ProcessId = processInfo.ProcessId,
                Description = description,
                Details = $"ImagePath: {processInfo.ImagePath}, Signed: {processInfo.IsSigned}",
                Blocked = shouldBlock,
                BlockReason = shouldBlock ? description : null
            };
        }
    }
}
