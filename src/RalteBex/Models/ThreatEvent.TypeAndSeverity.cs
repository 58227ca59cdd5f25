namespace RalteBex.Models;

/// <summary>
/// Kinds of detected security threats.
/// </summary>
public enum ThreatType
{
    /// <summary>
    /// Value zero, so an unset ThreatType reads as Unknown.
    /// </summary>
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
/// Ordered least to most severe, with implicit values 0 to 3.
/// </summary>
public enum ThreatSeverity
{
    Low,
    Medium,
    High,
    Critical
}
