/*
 * Holds one parsed UI request: its command name, an optional level, and named parameters whose
 * values are stored as JSON elements.
 */
using System.Collections.Generic;

namespace RalteBex.Core
{
    /// <summary>
    /// IPC command from UI
    /// </summary>
    public class IpcCommand
    {
        public string Command { get; set; } = string.Empty;
        public string? Level { get; set; }
        public Dictionary<string, object>? Parameters { get; set; }
    }
}
