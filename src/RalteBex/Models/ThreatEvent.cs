/*
 * Describes one detected threat that is passed out through ProcessMonitor.ThreatDetected.
 * Timestamp defaults to local time at construction, and Blocked and BlockReason record whether it
 * was stopped and why.
 */
using System;

namespace RalteBex.Models
{
    public class ThreatEvent
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public ThreatType Type { get; set; }
        public ThreatSeverity Severity { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public bool Blocked { get; set; }
        public string BlockReason { get; set; }
    }
}
