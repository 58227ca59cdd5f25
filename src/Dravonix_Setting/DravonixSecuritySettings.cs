using System.Text.Json.Serialization;

namespace BravaTro;

/// <summary>
/// JSON keys come from the attributes, not the property names, and any key missing from the JSON
/// keeps its default below.
/// </summary>
public sealed class DravonixSecuritySettings
{
    [JsonPropertyName("require_2fa")]
    public bool Require2Fa { get; set; } = true;

    [JsonPropertyName("token_expiry_sec")]
    public int TokenExpirySec { get; set; } = 30;

    [JsonPropertyName("mvp_auth_timeout_sec")]
    public int MvpAuthTimeoutSec { get; set; } = 120;

    [JsonPropertyName("allow_insecure_local_otp_when_server_unreachable")]
    public bool AllowInsecureLocalOtpWhenServerUnreachable { get; set; } = false;

    [JsonPropertyName("restrict_named_pipe_acl")]
    public bool RestrictNamedPipeAcl { get; set; } = true;
}
