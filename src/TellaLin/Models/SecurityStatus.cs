/*
 * Holds the status counters and labels read from the service's status reply and shown on the
 * dashboard's status panel.
 */
using System;

namespace TellaLin.Models;

public class SecurityStatus
{
    public string Status { get; set; } = "Unknown";
    public int ProtectedProcesses { get; set; }
    public int ThreatsBlocked { get; set; }
    public DateTime LastThreat { get; set; }
    public string SecurityLevel { get; set; } = "NORMAL";
}
