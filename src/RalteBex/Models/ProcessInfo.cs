/*
 * Holds one process's snapshot as built by ProcessMonitor: its identity, image path, file hash,
 * parent and command line, plus flags set by a case-insensitive name lookup in the configured
 * whitelist and blacklist.
 */
using System;
using System.Collections.Generic;

namespace RalteBex.Models
{
    public class ProcessInfo
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public string Publisher { get; set; }
        public List<string> LoadedModules { get; set; } = new();
        public string FileHash { get; set; }
        public DateTime StartTime { get; set; }
        public int ParentProcessId { get; set; }
        public string CommandLine { get; set; }
        public bool IsSigned { get; set; }
        public bool IsWhitelisted { get; set; }
        public bool IsBlacklisted { get; set; }
    }
}
