/*
 * Defines a pipe request's JSON shape: an optional "id" and a "command" that defaults to an empty
 * string.
 */
using System.Text.Json.Serialization;

namespace Dravonix.Shared.Ipc;

public sealed class PipeRequest
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("command")]
    public string Command { get; init; } = "";
}
