/*
 * Holds the named-pipe name, a message size limit, and the JSON shapes that the UI and the agent
 * exchange. The JSON property names come from the attributes, so both sides must keep them
 * identical.
 */
using System.Text.Json.Serialization;

namespace DravonixVhd.Shared.Ipc;

/// <summary>Constants and DTOs shared between WPF tray and elevated agent.</summary>
public static class PipeContracts
{
    public const string PipeName = "DravonixVhdSecureFolder_v1";

    /// <summary>
    /// 64 * 1024 = 65,536 bytes per message.
    /// </summary>
    public const int MaxMessageBytes = 64 * 1024;
}

/// <summary>Request sent from UI to agent.</summary>
public sealed class PipeRequest
{
    [JsonPropertyName("command")]
    public string Command { get; init; } = "";

    [JsonPropertyName("id")]
    public string? Id { get; init; }
}

/// <summary>Public configuration state.</summary>
public sealed class PipeConfigSnapshot
{
    [JsonPropertyName("vhdPath")]
    public string VhdPath { get; init; } = "";

    [JsonPropertyName("driveLetter")]
    public string DriveLetter { get; init; } = "";

    [JsonPropertyName("esp32SerialPort")]
    public string Esp32SerialPort { get; init; } = "";

    [JsonPropertyName("vaultState")]
    public string VaultState { get; init; } = "";

    /// <summary>
    /// Whether the configured ESP32 serial port is present, sent alongside the port name.
    /// </summary>
    [JsonPropertyName("esp32PortPresent")]
    public bool Esp32PortPresent { get; init; }
}

/// <summary>Response sent from agent to UI.</summary>
public sealed class PipeResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("config")]
    public PipeConfigSnapshot? Config { get; init; }
}
