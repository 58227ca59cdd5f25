namespace Dravonix.Shared.Ipc;

/// <summary>Named pipe name and message size limit.</summary>
public static class PipeContracts
{
    /// <summary>
    /// Both pipe ends must open this exact name to connect.
    /// </summary>
    public const string PipeName = "DravonixSecureFolder_v1";

    /// <summary>Maximum size of a single message in bytes.</summary>
    public const int MaxMessageBytes = 64 * 1024;
}
