/*
 * Accepts TCP connections on port 2224 from a smartphone reaching this machine over a Wi‑Fi Direct
 * or hotspot link, and turns each newline‑delimited text line it sends into an event: an MVP HMAC
 * response, a SPAKE2 JSON message, or a ten‑digit OTP. StartListeningAsync starts an interface
 * monitor and then a background accept loop, which hands each client to HandleTcpConnectionAsync.
 * The monitor decides connected state from local interface addresses only, separately from any TCP
 * link. The most recently accepted client is kept in _currentTcpClient and _currentNetworkStream,
 * which SendSpake2MessageAsync and NotifyMvpSessionStartedAsync write to. One
 * CancellationTokenSource, created on start and cancelled in StopListening, ends the accept loop
 * and the read loops.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace BravaTro;

/// <summary>
/// WiFi Direct Service Manager - Handles WiFi Direct connections from smartphone
/// </summary>
public class WifiDirectServiceManager : IDisposable
{
    private TcpListener _tcpListener;
    private TcpClient _tcpClient;
    private NetworkStream _networkStream;
    private bool _isListening;
    private bool _isConnected;
    private string _connectedDeviceName;
    /// <summary>
    /// Filled by the interface monitor with the first IPv4 address of the matched adapter, and set
    /// back to null when that adapter disappears or listening stops.
    /// </summary>
    private IPAddress _localIpAddress;
    private const int OTP_PORT = 2224;
    /// <summary>
    /// Created by StartListeningAsync and set to null by StopListening; background code reads it
    /// with ?. and falls back to CancellationToken.None once it is null.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private System.Timers.Timer _networkMonitorTimer;
    /// <summary>
    /// Kept so that StopListening can unsubscribe the same delegate from the static NetworkChange
    /// event; a new lambda written there would not match, and the handler would stay attached.
    /// </summary>
    private NetworkAddressChangedEventHandler _networkAddressChangedHandler;
    private readonly ILogger<WifiDirectServiceManager> _logger;
    /// <summary>
    /// Set by each new connection handler and cleared only by the handler that owns it, so with
    /// several phones connected it points to whichever was accepted last. Outbound SPAKE2 messages
    /// and MVP challenges are written here.
    /// </summary>
    private TcpClient _currentTcpClient;
    private NetworkStream _currentNetworkStream;
    public MvpHmacAuthHandler MvpHandler { get; set; }
    public event Action<string> OnOutput;
    public event Action<string> OnOtpReceived;
    public event Action<Spake2Message> OnSpake2MessageReceived;
    public event Action<bool> OnConnectionStatusChanged;
    public event Action<string> OnDeviceConnected;
    /// <summary>Authenticated MVP:{DID} after hardware HMAC verification (challenge‑response).</summary>
    public event Action<string> OnMvpAuthenticationSucceeded;
    /// <summary>
    /// Passed unchanged to MvpHandler.TryVerifyResponse for every MVP response line; it defaults to
    /// 30.
    /// </summary>
    public int MvpTokenExpirySec { get; set; } = 30;

    /// <summary>
    /// SPAKE2 message structure
    /// </summary>
    public class Spake2Message
    {
        /// <summary>
        /// Sending uses these camelCase names. Receiving also sets PropertyNameCaseInsensitive, so
        /// "Type" or "TYPE" bind as well.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("publicValue")]
        public string PublicValue { get; set; } = "";

        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; } = "";
    }

    /// <summary>
    /// These three reflect the interface monitor, not the TCP link: a phone can hold an open socket
    /// while IsConnected is false. StopListening clears all three.
    /// </summary>
    public bool IsConnected => _isConnected;
    public string ConnectedDeviceName => _connectedDeviceName;
    public IPAddress LocalIpAddress => _localIpAddress;

    public WifiDirectServiceManager(ILogger<WifiDirectServiceManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Start WiFi Direct listener - monitors network and starts TCP listener
    /// </summary>
    public async Task<bool> StartListeningAsync()
    {
        try
        {
            // A second call returns true without creating another token source, timer or listener,
            // so the port is bound only once.
            if (_isListening)
            {
                _logger.LogInformation("WiFi Direct listener is already running.");
                return true;
            }

            _logger.LogInformation("Initializing WiFi Direct listener...");

            // Created before either starter runs, so the accept loop and the handlers started from
            // StartTcpListenerAsync see this token.
            _cancellationTokenSource = new CancellationTokenSource();

            // Start network monitoring to detect WiFi Direct connections
            StartNetworkMonitoring();

            // Start TCP listener to receive OTP
            await StartTcpListenerAsync();

            // Set only after the listener has bound the port. If binding throws, the catch returns
            // false and the flag stays false, so a later call tries again.
            _isListening = true;
            _logger.LogInformation("WiFi Direct listener started. Waiting for connection from smartphone...");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to start WiFi Direct listener: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Monitor network interfaces to detect WiFi Direct connections
    /// </summary>
    private void StartNetworkMonitoring()
    {
        // Monitor network address changes
        NetworkChange.NetworkAddressChanged += _networkAddressChangedHandler = (sender, e) => 
        {
            // Task.Run moves the interface scan off the thread that raised the NetworkChange
            // event, so the handler returns at once.
            Task.Run(async () => await CheckWiFiDirectConnectionAsync());
        };
        
        // Also check periodically (every 5 seconds)
        _networkMonitorTimer = new System.Timers.Timer(5000);
        // AutoReset defaults to true, so this fires every 5000 ms until StopListening stops and
        // disposes the timer. Elapsed does not wait for the previous run, so a timer check can
        // overlap one started by an address change.
        _networkMonitorTimer.Elapsed += async (sender, e) => 
        {
            await CheckWiFiDirectConnectionAsync();
        };
        _networkMonitorTimer.Start();
        
        // Initial check
        _ = Task.Run(async () => await CheckWiFiDirectConnectionAsync());
    }

    /// <summary>
    /// Check if WiFi Direct interface is active
    /// </summary>
    private Task CheckWiFiDirectConnectionAsync()
    {
        try
        {
            // All the work here is synchronous despite the Task return type. The result is
            // reported only by flipping _isConnected and raising events on a change of state, so
            // repeated calls with nothing changed raise nothing.
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            
            // First, try to find a wireless-like interface with private IP (WiFi Direct connection)
            var wifiInterface = interfaces.FirstOrDefault(ni => 
                ni.OperationalStatus == OperationalStatus.Up &&
                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                ni.GetIPProperties().UnicastAddresses.Any(ip => 
                    ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                    (ip.Address.ToString().StartsWith("192.168.137.") || // Mobile hotspot
                     ip.Address.ToString().StartsWith("192.168.49.") || // WiFi Direct
                     ip.Address.ToString().StartsWith("192.168.4."))) && // Android hotspot
                (ni.Description.Contains("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("WLAN", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("WiFi", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("802.11", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("Microsoft Hosted Network", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("Local Area Connection", StringComparison.OrdinalIgnoreCase) || // Mobile hotspot adapter
                 ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                 ni.Name.Contains("p2p", StringComparison.OrdinalIgnoreCase) ||
                 ni.Name.Contains("Local Area Connection", StringComparison.OrdinalIgnoreCase)));
            
            // Last try: Any wireless interface regardless
            if (wifiInterface == null)
            {
                wifiInterface = interfaces.FirstOrDefault(ni => 
                    ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                    ni.GetIPProperties().UnicastAddresses.Any(ip => 
                        ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                        (ip.Address.ToString().StartsWith("192.168.137.") || // Mobile hotspot
                         ip.Address.ToString().StartsWith("192.168.49.") || // WiFi Direct
                         ip.Address.ToString().StartsWith("192.168.4.")))); // Android hotspot
            }

            // Only transitions are acted on: a match found while disconnected, or no match while
            // connected. If another matching interface appears while already connected, the stored
            // name and address stay those of the first.
            if (wifiInterface != null && !_isConnected)
            {
                // WiFi Direct connection detected
                var ipProperties = wifiInterface.GetIPProperties();
                // Takes the adapter's first IPv4 address, which is not always the one that matched
                // a prefix above when the adapter holds several.
                var ipv4Address = ipProperties.UnicastAddresses
                    .FirstOrDefault(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork);

                if (ipv4Address != null)
                {
                    _localIpAddress = ipv4Address.Address;
                    // The stored "device name" is this machine's adapter description, not anything
                    // the phone sent.
                    _connectedDeviceName = wifiInterface.Description;
                    _isConnected = true;

                    _logger.LogInformation($"WiFi Direct connection detected: {_connectedDeviceName} ({_localIpAddress})");
                    // Subscribers run on whichever thread ran the check: a thread‑pool thread from
                    // Task.Run or from the timer.
                    OnConnectionStatusChanged?.Invoke(true);
                    OnDeviceConnected?.Invoke(_connectedDeviceName);
                }
            }
            else if (wifiInterface == null && _isConnected)
            {
                // WiFi Direct disconnected
                _isConnected = false;
                _connectedDeviceName = null;
                _localIpAddress = null;

                _logger.LogInformation("WiFi Direct connection lost.");
                OnConnectionStatusChanged?.Invoke(false);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, so a failing scan does not stop later timer ticks from
            // checking again.
            _logger.LogError("Error checking WiFi Direct connection: " + ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Start TCP listener to receive OTP from smartphone
    /// </summary>
    private Task StartTcpListenerAsync()
    {
        try
        {
            // IPAddress.Any binds every local interface, so a client on any network can connect on
            // this port. The listener starts without waiting for the monitor to report a link.
            _tcpListener = new TcpListener(IPAddress.Any, OTP_PORT);
            // If the port is already in use, Start throws. The catch below rethrows it, and
            // StartListeningAsync turns it into a false result.
            _tcpListener.Start();

            _logger.LogInformation($"TCP listener started on port {OTP_PORT}. Waiting for OTP from smartphone...");

            // Accept connections in background
            _ = Task.Run(async () =>
            {
                try
                {
                    // Comparing with == false also treats a null token source (after
                    // StopListening) as a stop, since null == false is false.
                    while (_cancellationTokenSource?.Token.IsCancellationRequested == false)
                    {
                        try
                        {
                            _logger.LogDebug($"Waiting for TCP connection on port {OTP_PORT}...");
                            // No token is passed, so cancellation alone does not end this wait.
                            // StopListening stops the listener, which makes the pending accept
                            // throw into one of the catches below.
                            TcpClient client = await _tcpListener.AcceptTcpClientAsync();
                            
                            if (client != null)
                            {
                                string remoteEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "Unknown";
                                _logger.LogInformation("WiFi Direct TCP connection received from smartphone at " + remoteEndPoint);
                                
                                // Handle connection in background without awaiting
                                _ = Task.Run(async () => await HandleTcpConnectionAsync(client), 
                                    _cancellationTokenSource?.Token ?? CancellationToken.None);
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // Listener was disposed, exit loop
                            _logger.LogInformation("TCP listener disposed, exiting accept loop");
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.LogInformation("TCP listener cancelled, exiting accept loop");
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("TCP accept error: " + ex.Message);
                            // Small delay before retrying
                            if (_cancellationTokenSource?.Token.IsCancellationRequested != true)
                            {
                                // Waits 1 s so that a repeating error does not spin. Example:
                                // after StopListening the source is null, so null != true is true
                                // and the delay runs on CancellationToken.None; the loop test then
                                // sees null and exits. If the token is cancelled during the delay,
                                // the exception leaves this catch and is logged by the outer one.
                                await Task.Delay(1000, _cancellationTokenSource?.Token ?? CancellationToken.None);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("TCP listener task cancelled");
                }
                catch (Exception ex)
                {
                    _logger.LogError("TCP listener error: " + ex.Message);
                }
            }, _cancellationTokenSource?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to start TCP listener: " + ex.Message);
            // Rethrown after logging, so StartListeningAsync's catch returns false and
            // _isListening stays false.
            throw;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pushes the current challenge to an already‑connected smartphone when QR is refreshed or session starts.
    /// Call after <see cref="MvpHmacAuthHandler.BeginSession"/> when the phone already has an open TCP link.
    /// </summary>
    public async Task NotifyMvpSessionStartedAsync(CancellationToken ct = default)
    {
        // Returns silently when there is no live link, so the caller gets no sign that nothing was
        // sent. Connected reflects only the socket's last I/O.
        if (_currentNetworkStream == null || _currentTcpClient == null || !_currentTcpClient.Connected)
        {
            return;
        }

        if (MvpHandler == null || !MvpHandler.SessionActive)
        {
            return;
        }

        // The line is written exactly as returned. No newline is added here, unlike in
        // SendSpake2MessageAsync.
        string line = MvpHandler.GetChallengeLine();
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            await _currentNetworkStream.WriteAsync(bytes.AsMemory(0, bytes.Length), ct);
            await _currentNetworkStream.FlushAsync(ct);
            _logger.LogInformation("MVP challenge pushed to existing Wi‑Fi Direct TCP connection.");
        }
        catch (Exception ex)
        {
            // A failed write is only logged; the connection and its reader are left as they are.
            _logger.LogWarning(ex, "Failed to push MVP challenge to active connection.");
        }
    }

    /// <summary>
    /// Non-OTP lines: MVP <c>{"type":"response",...}</c> must not go through SPAKE2 JSON parsing.
    /// </summary>
    private static bool LooksLikeMvpResponse(string line)
    {
        // Example: {"type":"Response","did":"x"} gives true, because the match ignores case.
        // "OTP:123" fails the first‑character test. Malformed JSON, or a "type" value that is not
        // a string (GetString throws), lands in the catch and gives false.
        if (string.IsNullOrWhiteSpace(line) || line[0] != '{') return false;
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.TryGetProperty("type", out var t)) return false;
            return string.Equals(t.GetString(), "response", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handle TCP connection from smartphone and receive SPAKE2 messages or OTP
    /// </summary>
    private async Task HandleTcpConnectionAsync(TcpClient client)
    {
        NetworkStream networkStream = null;
        try
        {
            networkStream = client.GetStream();
            // Stored before any write, so SendSpake2MessageAsync reaches this client. A later
            // connection replaces these references.
            _currentNetworkStream = networkStream;  // Store for sending messages
            _currentTcpClient = client;  // Store client reference

            string remoteEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "Unknown";
            _logger.LogInformation("WiFi Direct TCP connection established from " + remoteEndPoint + ". Waiting for OTP...");

            // If MVP session already exists (QR was shown earlier), push challenge as soon as TCP is up.
            if (MvpHandler != null && MvpHandler.SessionActive)
            {
                string line = MvpHandler.GetChallengeLine();
                if (!string.IsNullOrEmpty(line))
                {
                    try
                    {
                        byte[] cb = Encoding.UTF8.GetBytes(line);
                        await networkStream.WriteAsync(cb.AsMemory(0, cb.Length), _cancellationTokenSource?.Token ?? CancellationToken.None);
                        await networkStream.FlushAsync(_cancellationTokenSource?.Token ?? CancellationToken.None);
                        _logger.LogInformation("MVP challenge sent on new Wi‑Fi Direct TCP connection.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to send MVP challenge on connect.");
                    }
                }
            }

            // Reads arrive in chunks of up to 1024 bytes. A longer line builds up in messageBuffer
            // until its newline arrives.
            byte[] buffer = new byte[1024];
            StringBuilder messageBuffer = new StringBuilder();

            // Connected only reflects the last I/O, so in practice the loop ends on a 0‑byte read,
            // a read error or cancellation.
            while (client.Connected && _cancellationTokenSource?.Token.IsCancellationRequested != true)
            {
                int bytesRead;
                try
                {
                    bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource?.Token ?? CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("TCP read operation cancelled");
                    break;
                }
                catch (IOException ioEx)
                {
                    _logger.LogWarning("IO error reading from TCP connection: " + ioEx.Message);
                    break;
                }

                if (bytesRead == 0)
                {
                    _logger.LogInformation("TCP connection closed by client (0 bytes read)");
                    break;
                }

                string receivedData = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                _logger.LogDebug($"Received {bytesRead} bytes from WiFi Direct");
                
                messageBuffer.Append(receivedData);

                // Process complete messages (newline-delimited)
                string currentBuffer = messageBuffer.ToString();
                int newlineIndex;
                // Example: a buffer of "A\nB\nC" yields lines "A" and "B", and keeps "C" for the
                // next read. Trim removes the '\r' of "\r\n" endings.
                while ((newlineIndex = currentBuffer.IndexOf('\n')) >= 0)
                {
                    string line = currentBuffer.Substring(0, newlineIndex).Trim();
                    currentBuffer = currentBuffer.Substring(newlineIndex + 1);
                    messageBuffer.Clear();
                    messageBuffer.Append(currentBuffer);

                    _logger.LogInformation($"Received complete message via WiFi Direct (length: {line.Length})");

                    // An MVP response line goes only to verification and skips the SPAKE2 and OTP
                    // branches below. If MvpHandler is null, such a line is dropped.
                    bool isMvpResponse = LooksLikeMvpResponse(line);
                    if (MvpHandler != null && isMvpResponse)
                    {
                        // Success with an empty DID raises nothing, and a failure with an empty
                        // reason logs nothing.
                        if (MvpHandler.TryVerifyResponse(line, MvpTokenExpirySec, out var did, out var err))
                        {
                            if (!string.IsNullOrEmpty(did))
                            {
                                OnMvpAuthenticationSucceeded?.Invoke(did);
                            }
                        }
                        else if (!string.IsNullOrEmpty(err))
                        {
                            _logger.LogDebug("MVP line not verified: {Reason}", err);
                        }
                    }

                    // Try to parse as SPAKE2 message (JSON) - skip MVP response JSON (phone still sends HMAC + DID).
                    bool isSpake2Message = false;
                    if (!isMvpResponse)
                    {
                        try
                        {
                            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var spake2Message = JsonSerializer.Deserialize<Spake2Message>(line, options);
                            // Text that is not JSON, such as "OTP:...", throws and only logs a
                            // warning before falling through to the OTP check. A JSON object
                            // without "type" parses with an empty Type, so it counts as not
                            // SPAKE2.
                            if (spake2Message != null && !string.IsNullOrEmpty(spake2Message.Type))
                            {
                                _logger.LogInformation($"SPAKE2 message received: Type={spake2Message.Type}, SessionId={spake2Message.SessionId}, PublicValue length={spake2Message.PublicValue?.Length ?? 0}");
                                OnSpake2MessageReceived?.Invoke(spake2Message);
                                isSpake2Message = true;
                            }
                            else if (spake2Message != null)
                            {
                                _logger.LogWarning("SPAKE2 message parsed but Type is empty: " + line);
                            }
                        }
                        catch (Exception jsonEx)
                        {
                            _logger.LogWarning("JSON parsing failed (not SPAKE2 message): " + jsonEx.Message);
                        }
                    }

                    // Handle OTP (legacy format - for backward compatibility)
                    if (!isMvpResponse && !isSpake2Message && line.StartsWith("OTP:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "OTP: 0123456789" gives "0123456789", which has ten characters
                        // and passes long.TryParse. The string, not the parsed number, is raised,
                        // so leading zeros are kept.
                        string otp = line.Substring(4).Trim();
                        _logger.LogInformation($"Parsed OTP from message (length: {otp.Length})");

                        // Validate OTP (10 digits)
                        if (otp.Length == 10 && long.TryParse(otp, out _))
                        {
                            _logger.LogInformation("✓ Valid OTP received via WiFi Direct");
                            OnOtpReceived?.Invoke(otp);
                        }
                        else
                        {
                            _logger.LogWarning($"Invalid OTP format received (length: {otp.Length}, expected 10 digits)");
                        }
                    }
                    else if (!isMvpResponse && !isSpake2Message)
                    {
                        _logger.LogDebug("Non-OTP/SPAKE2 message received: " + line);
                    }
                    // Don't disconnect - keep connection open for SPAKE2 handshake response
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("TCP connection handler cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error handling TCP connection: " + ex.Message);
        }
        finally
        {
            try
            {
                // Runs on every exit path. The current references are cleared only if they still
                // belong to this client, so a newer connection's references are not wiped.
                networkStream?.Close();
                client?.Close();
                // Clear current connection reference if this is the current client
                if (_currentTcpClient == client)
                {
                    _currentTcpClient = null;
                    _currentNetworkStream = null;
                }
            }
            catch { }
            _logger.LogInformation("TCP connection handler closed");
        }
    }

    /// <summary>
    /// Send SPAKE2 message back to the connected smartphone
    /// </summary>
    public async Task<bool> SendSpake2MessageAsync(Spake2Message message)
    {
        try
        {
            // Same liveness check as NotifyMvpSessionStartedAsync, but here it is logged and
            // returns false so the caller can react.
            if (_currentNetworkStream == null || _currentTcpClient == null || !_currentTcpClient.Connected)
            {
                _logger.LogWarning("Cannot send SPAKE2 message: No active WiFi Direct connection");
                return false;
            }

            // The trailing "\n" matches the newline framing that the read loop splits on. Property
            // names come from the JsonPropertyName attributes.
            string jsonMessage = JsonSerializer.Serialize(message) + "\n";
            byte[] messageBytes = Encoding.UTF8.GetBytes(jsonMessage);

            await _currentNetworkStream.WriteAsync(messageBytes, 0, messageBytes.Length);
            await _currentNetworkStream.FlushAsync();

            _logger.LogInformation("SPAKE2 message sent: Type=" + message.Type + ", SessionId=" + message.SessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error sending SPAKE2 message: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Stop WiFi Direct listener
    /// </summary>
    public void StopListening()
    {
        try
        {
            _isListening = false;
            _isConnected = false;

            // Cancelling stops the pending ReadAsync in each handler, since each was given this
            // token, and their loops break. Setting the field to null makes later reads fall back
            // to CancellationToken.None.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            // Removes the stored delegate. If listening never started, the field is null, and
            // removing it does nothing.
            NetworkChange.NetworkAddressChanged -= _networkAddressChangedHandler;
            _networkMonitorTimer?.Stop();
            _networkMonitorTimer?.Dispose();
            _networkMonitorTimer = null;

            _networkStream?.Close();
            _tcpClient?.Close();
            // Stopping the listener makes the background loop's pending accept throw, which ends
            // that loop. Connections already accepted end through the cancelled token in their own
            // read loops.
            _tcpListener?.Stop();

            _networkStream = null;
            _tcpClient = null;
            _tcpListener = null;

            _connectedDeviceName = null;
            _localIpAddress = null;

            _logger.LogInformation("WiFi Direct listener stopped.");
            // Raised on every stop, even if no link was ever reported.
            OnConnectionStatusChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error stopping WiFi Direct listener: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Calling this more than once is harmless, because StopListening null‑checks every member
        // it releases.
        StopListening();
    }
}
