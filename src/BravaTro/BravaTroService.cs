using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BravaTro;

/// <summary>
/// BravaTro service: Wi‑Fi Direct listener (OTP / SPAKE2 / MVP), pipe NordaLorGuiPipe for NordaLor and TellaLin,
/// pipe BravaTroPipe for RalteBex threat notifications.
/// </summary>
public class BravaTroService(WifiDirectServiceManager wifiDirect, ILogger<BravaTroService> logger) : BackgroundService
{
    private const string GuiPipeName = "NordaLorGuiPipe";
    private const string ThreatPipeName = "BravaTroPipe";
    private const string MvpKeyPath = @"C:\Dravonix\mvp_hmac.key";

    private DravonixServiceSettings _settings = new();
    private DravonixConfig _config = new();
    private readonly object _authLock = new();
    private PendingLogin? _pending;

    private sealed record PendingLogin(string Username, string CompletionToken, DateTime EventTime, DateTime ExpiresUtc);

    public class GuiRequest
    {
        public string Command { get; set; }
        public string CompletionToken { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _settings = DravonixServiceSettings.Load();
        _config = DravonixConfig.Load();
        logger.LogInformation("BravaTro starting. Active plugin: {Active}; enabled: {Plugins}",
            _settings.ActivePlugin, string.Join(", ", _settings.Plugins.Where(p => p.Value).Select(p => p.Key)));

        // A session's challenge lives token_expiry_sec at most: then the loop below puts a fresh one in place and pushes it.
        var mvpSessionSec = Math.Min(_settings.Security.MvpAuthTimeoutSec, _settings.Security.TokenExpirySec);
        // MvpHandler stays null when this plugin is off, and the loop below then never starts a
        // session. Example: MvpAuthTimeoutSec 60 and TokenExpirySec 30 give 30-second challenges.
        if (_settings.IsPluginEnabled("MVP_HMAC"))
        {
            wifiDirect.MvpHandler = new MvpHmacAuthHandler(MvpKeyPath, mvpSessionSec);
        }
        wifiDirect.MvpTokenExpirySec = _settings.Security.TokenExpirySec;
        // Subscribed before listening starts, so a response verified on the very first connection
        // already reaches OnMvpAuthenticated.
        wifiDirect.OnMvpAuthenticationSucceeded += OnMvpAuthenticated;
        await wifiDirect.StartListeningAsync();

        _ = ServePipeAsync(GuiPipeName, PipeDirection.InOut, HandleGuiClientAsync, stoppingToken);
        _ = ServePipeAsync(ThreatPipeName, PipeDirection.In, HandleThreatClientAsync, stoppingToken);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var mvp = wifiDirect.MvpHandler;
                // SessionActive turns false both when the challenge times out and when a correct
                // answer clears it. Either way a new challenge is issued within about a second and
                // pushed to a phone that is already connected.
                if (mvp != null && !mvp.SessionActive)
                {
                    mvp.BeginSession();
                    logger.LogInformation("MVP session started ({Timeout}s).", mvpSessionSec);
                    await wifiDirect.NotifyMvpSessionStartedAsync(stoppingToken);
                }
                await Task.Delay(1000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            wifiDirect.StopListening();
        }
    }

    private void OnMvpAuthenticated(string did)
    {
        lock (_authLock)
        {
            // A new authentication replaces any pending login, so an older CompletionToken stops
            // matching. Username holds the DID. EventTime is local for display; ExpiresUtc is UTC
            // for CurrentPending.
            _pending = new PendingLogin(did, Guid.NewGuid().ToString("N"), DateTime.Now,
                DateTime.UtcNow.AddSeconds(_settings.Security.MvpAuthTimeoutSec));
        }
        logger.LogInformation("MVP authentication succeeded for {Did}; login pending.", did);
    }

    private async Task ServePipeAsync(string pipeName, PipeDirection direction, Func<NamedPipeServerStream, Task> handle, CancellationToken ct)
    {
        logger.LogInformation("Named pipe {Pipe} listening.", pipeName);
        while (!ct.IsCancellationRequested)
        {
            // A new instance is made for the next client while earlier handlers still run, which
            // MaxAllowedServerInstances permits.
            var server = new NamedPipeServerStream(pipeName, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (Exception ex)
            {
                server.Dispose();
                // Any failure while waiting, cancellation or not, ends this pipe's loop, and no
                // further instance is created.
                if (ex is not OperationCanceledException) logger.LogError("Pipe {Pipe} error: {Error}", pipeName, ex.Message);
                return;
            }

            // The task owns the stream and disposes it, so the loop can return straight to
            // waiting.
            _ = Task.Run(async () =>
            {
                using (server)
                {
                    try
                    {
                        await handle(server);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning("Pipe {Pipe} client error: {Error}", pipeName, ex.Message);
                    }
                }
            });
        }
    }

    private async Task HandleThreatClientAsync(NamedPipeServerStream pipe)
    {
        // One notification per line. The loop ends when the client closes its end.
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            logger.LogWarning("RalteBex threat notification: {Message}", line);
        }
    }

    private async Task HandleGuiClientAsync(NamedPipeServerStream pipe)
    {
        // leaveOpen keeps the pipe usable for the reply written after reading. Each connection
        // carries one request line and gets one JSON reply line.
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        var line = await reader.ReadLineAsync();
        if (string.IsNullOrWhiteSpace(line)) return;

        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(HandleGuiRequest(line)) + "\n");
        await pipe.WriteAsync(bytes);
        await pipe.FlushAsync();
    }

    private object HandleGuiRequest(string line)
    {
        GuiRequest? request;
        try
        {
            // The literal "null" deserializes to null and falls through to the unknown-command
            // reply.
            request = JsonSerializer.Deserialize<GuiRequest>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return new { Status = "error", Message = "Invalid request" };
        }

        switch (request?.Command)
        {
            case "Ping":
                return new { Status = "ok", Message = "BravaTro" };
            case "GetServiceStatus":
                return new
                {
                    Status = "ok",
                    Message = "BravaTro running",
                    WifiConnected = wifiDirect.IsConnected,
                    _config.RequireEspTcpPortForDeviceProof,
                    _config.EspDeviceAuthTcpPort,
                    _config.EspDeviceAuthTcpListenerEnabled,
                    LastDeviceProofUtc = (DateTime?)null,
                    _config.ElevationTicketRequireRecentDeviceProof,
                    _config.ElevationTicketTtlSeconds,
                    _config.ElevationTicketDeviceProofMaxAgeMinutes
                };
            case "RequestElevationTicket":
                return RequestElevationTicket(request.TargetPath ?? "", request.Arguments ?? "");
            case "GetAuthState":
                // The lock is needed because CurrentPending may clear an expired login.
                lock (_authLock)
                {
                    var p = CurrentPending();
                    if (p == null) return new { Status = "idle" };
                    return new
                    {
                        Status = "pending",
                        Message = "MVP authenticated",
                        p.Username,
                        Domain = "",
                        EventTime = (DateTime?)p.EventTime,
                        OtpVerified = false,
                        RequestOTP = _settings.Security.Require2Fa,
                        p.CompletionToken
                    };
                }
            case "OtpVerified":
                lock (_authLock)
                {
                    var p = CurrentPending();
                    // Only the token handed out by GetAuthState completes the login, and clearing
                    // _pending makes it single-use.
                    if (p == null || p.CompletionToken != request.CompletionToken)
                    {
                        return new { Status = "error", Message = "No pending login for this token" };
                    }
                    _pending = null;
                    logger.LogInformation("Login for {User} completed (OTP verified).", p.Username);
                    return new { Status = "ok", p.Username, OtpVerified = true };
                }
            case "CancelAuth":
                lock (_authLock)
                {
                    if (_pending != null) logger.LogInformation("Pending login for {User} cancelled.", _pending.Username);
                    _pending = null;
                }
                return new { Status = "ok" };
            default:
                return new { Status = "error", Message = "Unknown command: " + request?.Command };
        }
    }

    /// <summary>
    /// Callers must hold _authLock. Expiry is checked lazily, so a timed-out login stays in memory
    /// until the next query.
    /// </summary>
    private PendingLogin? CurrentPending()
    {
        if (_pending != null && DateTime.UtcNow > _pending.ExpiresUtc)
        {
            logger.LogInformation("Pending login for {User} timed out.", _pending.Username);
            _pending = null;
        }
        return _pending;
    }

    private object RequestElevationTicket(string targetPath, string arguments)
    {
        // Path.GetFullPath throws on an empty string, so an empty target is kept as "". It then
        // matches no non-empty prefix.
        var fullPath = targetPath.Length == 0 ? "" : Path.GetFullPath(targetPath);
        // Both sides are made absolute, so relative paths and ".." segments are compared after
        // resolution, ignoring case.
        if (!_config.ElevationAllowedPathPrefixes.Any(prefix => fullPath.StartsWith(Path.GetFullPath(prefix), StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Elevation refused for {Target}: outside the allowed paths.", targetPath);
            return new { Status = "denied", Message = "Target is outside the allowed paths: " + targetPath };
        }
        // While this flag is set, the request is refused here before any ticket is made.
        if (_config.ElevationTicketRequireRecentDeviceProof)
        {
            logger.LogWarning("Elevation refused for {Target}: no recent device proof.", targetPath);
            return new { Status = "denied", Message = $"No device proof in the last {_config.ElevationTicketDeviceProofMaxAgeMinutes} min." };
        }

        var ticketId = Guid.NewGuid().ToString("N");
        var expiresUtc = DateTime.UtcNow.AddSeconds(_config.ElevationTicketTtlSeconds);
        logger.LogInformation("Elevation ticket {Ticket} issued for {Target} {Args} (expires {Expires:u}).", ticketId, targetPath, arguments, expiresUtc);
        return new { Status = "ok", Message = "Ticket issued", TicketId = ticketId, ExpiresUtc = (DateTime?)expiresUtc };
    }
}
