/*
 * Defines the threat record that the security client builds from service messages and the
 * dashboard lists, plus the type and severity enums it uses.
 */
using System;

namespace TellaLin.Models;

public class ThreatEvent
{
    public ThreatType Type { get; set; }
    public ThreatSeverity Severity { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    /// <summary>
    /// Set to local time when the object is created; the client overwrites it when the message
    /// carries a Timestamp.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool Blocked { get; set; }
}

public enum ThreatType
{
    Unknown,
    DllInjection,
    CodeInjection,
    ApiHooking,
    ProcessInjection,
    MemoryTampering,
    UnauthorizedProcess,
    SuspiciousNetwork,
    FileTampering
}

/// <summary>
/// Declared from least to most severe; incoming Severity strings are matched against these names.
/// </summary>
public enum ThreatSeverity
{
    Low,
    Medium,
    High,
    Critical
}
