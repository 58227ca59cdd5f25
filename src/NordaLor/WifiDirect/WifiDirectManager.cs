/*
 * Watches the machine's network adapters for an active IPv4 interface in a few private address
 * ranges and treats its appearance as a peer link. It also runs a TCP server that reads
 * newline-terminated text from accepted clients. StartListeningAsync starts a timer and an
 * address-change handler that both run the interface check, then starts the listener, whose
 * background loop hands each accepted client to the connection handler. That handler raises a
 * SPAKE2 event for JSON lines with a non-empty Type and an OTP event for "OTP:" lines. The send
 * methods write to the most recently accepted client's stream, but only while the interface check
 * reports a link. StopListening cancels the shared token source and tears everything down.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using System.Text.Json;

namespace NordaLor
{
    public class WifiDirectManager : IDisposable
    {
        /// <summary>
        /// The listener, client and stream are replaced by each new accept. The connection flag,
        /// device name and local address are set only by the interface check.
        /// </summary>
        private TcpListener? _tcpListener;
        private TcpClient? _tcpClient;
        private NetworkStream? _networkStream;
        private bool _isListening = false;
        private bool _isConnected = false;
        private string? _connectedDeviceName = null;
        private IPAddress? _localIpAddress = null;
        /// <summary>
        /// The listener binds this port on every local address, not only the detected interface.
        /// </summary>
        private const int OTP_PORT = 2224;
        /// <summary>
        /// One token source is shared by the accept loop, every connection handler and both send
        /// methods. Cancelling it in StopListening ends all of them together.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private System.Windows.Forms.Timer? _networkMonitorTimer;

        // Events
        public event Action<string>? OnOutput;
        public event Action<string>? OnOtpReceived;
        public event Action<Spake2Message>? OnSpake2MessageReceived;
        public event Action<bool>? OnConnectionStatusChanged;
        public event Action<string>? OnDeviceConnected;

        /// <summary>
        /// True while the interface check sees a matching adapter, whether or not any TCP client is
        /// attached. The send methods therefore also check the stream.
        /// </summary>
        public bool IsConnected => _isConnected;
        public string? ConnectedDeviceName => _connectedDeviceName;
        public IPAddress? LocalIpAddress => _localIpAddress;

        /// <summary>
        /// Returns true at once if already running. The token source is created before the listener
        /// starts because the accept loop reads it to decide whether to keep going.
        /// </summary>
        public async Task<bool> StartListeningAsync()
        {
            try
            {
                if (_isListening)
                {
                    OnOutput?.Invoke("WiFi Direct listener is already running.");
                    return true;
                }

                OnOutput?.Invoke("Initializing WiFi Direct listener...");

                // Start network monitoring to detect WiFi Direct connections
                _cancellationTokenSource = new CancellationTokenSource();
                StartNetworkMonitoring();

                // Start TCP listener on port 2224
                await StartTcpListenerAsync();

                // Set only once both steps return. StartTcpListenerAsync rethrows startup
                // failures, so a busy port lands in the catch below and yields false with the flag
                // left unset.
                _isListening = true;
                OnOutput?.Invoke("WiFi Direct listener started. Waiting for connection from Cassiopeia...");
                return true;
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Failed to start WiFi Direct listener: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Three triggers run the same check: any OS address change, a five-second timer, and one
        /// immediate run. Because the check acts only on a change of state, repeated runs raise no
        /// duplicate events.
        /// </summary>
        private void StartNetworkMonitoring()
        {
            // Monitor for WiFi Direct network changes
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                // The check runs on a thread-pool task and the result is discarded. The check
                // catches its own exceptions, so nothing escapes unobserved here.
                _ = Task.Run(async () => await CheckWiFiDirectConnectionAsync());
            };

            // Also periodically check for new connections
            _networkMonitorTimer = new System.Windows.Forms.Timer();
            _networkMonitorTimer.Interval = 5000; // Check every 5 seconds
            _networkMonitorTimer.Tick += async (sender, e) => await CheckWiFiDirectConnectionAsync();
            _networkMonitorTimer.Start();

            // Initial check
            _ = Task.Run(async () => await CheckWiFiDirectConnectionAsync());
        }

        private async Task CheckWiFiDirectConnectionAsync()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                // This list of up IPv4 interfaces only feeds the diagnostic log below. Detection
                // uses the two separate searches that follow.
                var activeInterfaces = networkInterfaces
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && 
                                ni.GetIPProperties().UnicastAddresses.Any(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    .ToList();

                // Debug: Log all active interfaces
                OnOutput?.Invoke($"Checking {activeInterfaces.Count} active network interfaces...");
                foreach (var netInterface in activeInterfaces)
                {
                    var ipProps = netInterface.GetIPProperties();
                    var ipv4 = ipProps.UnicastAddresses.FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ipv4 != null)
                    {
                        OnOutput?.Invoke($"  - {netInterface.Description} ({netInterface.NetworkInterfaceType}): {ipv4.Address}");
                    }
                }

                // Look for WiFi Direct network interface (typically has specific characteristics)
                // WiFi Direct adapters usually have:
                // - Names containing "Wi-Fi Direct", "Wireless", "WLAN"
                // - IP addresses in specific ranges (192.168.137.x is common for WiFi Direct on Windows)
                // - Wireless network interface type
                // - P2P capability
                var wifiDirectInterface = networkInterfaces.FirstOrDefault(ni =>
                    ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.GetIPProperties().UnicastAddresses.Any(ip => 
                        ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        (ip.Address.ToString().StartsWith("192.168.137.") || // Common WiFi Direct range
                         ip.Address.ToString().StartsWith("192.168.49.") ||  // WiFi Direct P2P range
                         ip.Address.ToString().StartsWith("192.168.4."))) && // Alternative P2P range
                    (ni.Description.Contains("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) ||
                     ni.Description.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
                     ni.Description.Contains("WLAN", StringComparison.OrdinalIgnoreCase) ||
                     ni.Description.Contains("WiFi", StringComparison.OrdinalIgnoreCase) ||
                     ni.Description.Contains("802.11", StringComparison.OrdinalIgnoreCase) ||
                     ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                     ni.Name.Contains("p2p", StringComparison.OrdinalIgnoreCase)));

                // Also check for any wireless interface with private IP ranges (fallback)
                if (wifiDirectInterface == null)
                {
                    wifiDirectInterface = networkInterfaces.FirstOrDefault(ni =>
                        ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                        ni.GetIPProperties().UnicastAddresses.Any(ip => 
                            ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            (ip.Address.ToString().StartsWith("192.168.137.") ||
                             ip.Address.ToString().StartsWith("192.168.49.") ||
                             ip.Address.ToString().StartsWith("192.168.4."))));
                }

                // Only a change of state does anything. A match found while disconnected raises
                // the connected events once. A missing match while connected clears the state. A
                // match while already connected leaves everything alone, even if the address has
                // changed.
                if (wifiDirectInterface != null && !_isConnected)
                {
                    // Takes the interface's first IPv4 address. On an adapter with several, this
                    // can differ from the address that satisfied the prefix test.
                    var ipInfo = wifiDirectInterface.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                    if (ipInfo != null)
                    {
                        _localIpAddress = ipInfo.Address;
                        _connectedDeviceName = wifiDirectInterface.Description;
                        _isConnected = true;
                        OnOutput?.Invoke($"✅ WiFi Direct connection detected: {_connectedDeviceName} ({_localIpAddress})");
                        OnConnectionStatusChanged?.Invoke(true);
                        OnDeviceConnected?.Invoke(_connectedDeviceName);
                    }
                }
                else if (wifiDirectInterface == null && _isConnected)
                {
                    _isConnected = false;
                    _connectedDeviceName = null;
                    _localIpAddress = null;
                    OnOutput?.Invoke("❌ WiFi Direct connection lost.");
                    OnConnectionStatusChanged?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failing check does not stop the timer or
                // later checks.
                OnOutput?.Invoke($"❌ Error checking WiFi Direct connection: {ex.Message}");
            }
        }

        /// <summary>
        /// Start throws if the port is already bound. The catch below logs the error and rethrows
        /// it to StartListeningAsync.
        /// </summary>
        private async Task StartTcpListenerAsync()
        {
            try
            {
                _tcpListener = new TcpListener(IPAddress.Any, OTP_PORT);
                _tcpListener.Start();
                OnOutput?.Invoke($"TCP listener started on port {OTP_PORT}. Waiting for OTP from Cassiopeia...");

                // Accept connections in background
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The null-conditional makes a null token source end the loop, as a
                        // cancelled one does. The negated value is null, and the ?? turns it into
                        // false.
                        while (!_cancellationTokenSource?.Token.IsCancellationRequested ?? false)
                        {
                            try
                            {
                                // The accept call takes no token. StopListening ends a pending
                                // accept by stopping the listener, and the resulting
                                // ObjectDisposedException breaks the loop.
                                var client = await _tcpListener.AcceptTcpClientAsync();
                                if (client != null)
                                {
                                    OnOutput?.Invoke("WiFi Direct TCP connection received from Cassiopeia.");
                                    // Each client gets its own task, so several clients can be
                                    // read at once. Each one overwrites the shared client and
                                    // stream fields, so replies go to whichever connected last.
                                    _ = Task.Run(() => HandleTcpConnectionAsync(client), _cancellationTokenSource?.Token ?? CancellationToken.None);
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                // Listener was stopped
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Any other accept error is logged and retried after one second.
                                // If the token is cancelled during that delay, the
                                // OperationCanceledException leaves the loop through the outer
                                // catch.
                                OnOutput?.Invoke($"TCP accept error: {ex.Message}");
                                await Task.Delay(1000, _cancellationTokenSource?.Token ?? CancellationToken.None);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Normal cancellation
                    }
                    catch (Exception ex)
                    {
                        OnOutput?.Invoke($"TCP listener error: {ex.Message}");
                    }
                }, _cancellationTokenSource?.Token ?? CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Failed to start TCP listener: {ex.Message}");
                throw;
            }
        }

        private async Task HandleTcpConnectionAsync(TcpClient client)
        {
            try
            {
                // Publishing this client's stream is what lets SendOtpAsync and
                // SendSpake2MessageAsync reply on this connection.
                _tcpClient = client;
                _networkStream = client.GetStream();
                OnOutput?.Invoke("WiFi Direct TCP connection established. Waiting for OTP...");

                // One read can hold part of a line or several lines. The StringBuilder keeps any
                // unterminated tail between reads.
                byte[] buffer = new byte[1024];
                StringBuilder messageBuffer = new StringBuilder();

                while (client.Connected && !(_cancellationTokenSource?.Token.IsCancellationRequested ?? false))
                {
                    int bytesRead = await client.GetStream().ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource?.Token ?? CancellationToken.None);
                    if (bytesRead == 0) break; // Connection closed

                    string received = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    messageBuffer.Append(received);

                    // Check for message terminator (may receive multiple SPAKE2 messages in one buffer)
                    string allData = messageBuffer.ToString();
                    // Splits the buffer on newlines. For example, reads "A\nB" then "\nC" yield
                    // "A", then "B", while "C" stays buffered until its newline arrives.
                    int messageEnd = allData.IndexOf('\n');
                    while (messageEnd >= 0)
                    {
                        // Trim also strips a trailing carriage return, so CRLF-terminated senders
                        // parse the same way.
                        string message = allData.Substring(0, messageEnd).Trim();
                        allData = allData.Substring(messageEnd + 1);
                        // Keep remaining data in buffer for next iteration
                        messageBuffer.Clear();
                        messageBuffer.Append(allData);

                        OnOutput?.Invoke($"Received via WiFi Direct: {message}");

                                // Try to parse as JSON first (SPAKE2 message)
                                try
                                {
                                    // Default System.Text.Json options match property names
                                    // case-sensitively, so the sender must use Type, PublicValue
                                    // and SessionId exactly. Valid JSON without Type leaves it
                                    // empty and falls through to the OTP check.
                                    var spake2Message = JsonSerializer.Deserialize<Spake2Message>(message);
                                    // Verify it's actually a SPAKE2 message by checking the type property
                                    if (spake2Message != null && !string.IsNullOrEmpty(spake2Message.Type))
                            {
                                OnOutput?.Invoke($"SPAKE2 message received: {spake2Message.Type}");
                                OnSpake2MessageReceived?.Invoke(spake2Message);
                                        // The continue skips the index refresh at the bottom of
                                        // the loop, so it is recomputed here. Without this, the
                                        // loop would reuse the stale index.
                                        messageEnd = allData.IndexOf('\n');
                                        continue; // Successfully processed as SPAKE2 message
                                    }
                                }
                                catch
                                {
                                    // Not a valid JSON SPAKE2 message, continue to legacy OTP check
                                }

                                // Fallback: Legacy OTP format (plain text)
                                if (message.StartsWith("OTP:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Removes the four-character "OTP:" prefix and trims. For example,
                            // "OTP: 0123456789" gives "0123456789", whose ten characters parse as
                            // a long and raise the event. Lines that fail either test are only
                            // logged.
                            var otp = message.Substring(4).Trim();
                            // Verify it's a valid OTP (10 digits)
                            if (otp.Length == 10 && long.TryParse(otp, out _))
                            {
                                OnOutput?.Invoke($"OTP received via WiFi Direct (Legacy mode): {otp}");
                                OnOtpReceived?.Invoke(otp);
                                    }
                                }

                        // Check for next message in buffer
                        messageEnd = allData.IndexOf('\n');
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Error handling TCP connection: {ex.Message}");
            }
            finally
            {
                // Fields are cleared only if they still point at this client, so a newer
                // connection's stream survives when an older one closes.
                client.Close();
                if (_tcpClient == client)
                {
                    _networkStream = null;
                    _tcpClient = null;
                }
            }
        }

        /// <summary>
        /// Needs both a detected interface and an accepted stream. The "OTP:" prefix and newline
        /// match the format the read loop parses, and any write failure returns false.
        /// </summary>
        public async Task<bool> SendOtpAsync(string otp)
        {
            try
            {
                if (!_isConnected || _networkStream == null)
                {
                    OnOutput?.Invoke("Cannot send OTP: Not connected via WiFi Direct.");
                    return false;
                }

                string otpMessage = $"OTP:{otp}\n";
                byte[] messageBytes = Encoding.UTF8.GetBytes(otpMessage);
                await _networkStream.WriteAsync(messageBytes, 0, messageBytes.Length, _cancellationTokenSource?.Token ?? CancellationToken.None);
                await _networkStream.FlushAsync(_cancellationTokenSource?.Token ?? CancellationToken.None);
                
                OnOutput?.Invoke($"OTP sent via WiFi Direct: {otp}");
                return true;
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Error sending OTP: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends a SPAKE2 message via WiFi Direct TCP.
        /// Uses the existing connection if available.
        /// </summary>
        public async Task<bool> SendSpake2MessageAsync(Spake2Message message)
        {
            // Uses default serializer options, so the property names match what the read loop
            // deserializes, and the newline marks the message end. After a write failure, control
            // falls through to the same false return as having no connection.
            try
            {
                // Try to use existing connection first
                if (_isConnected && _networkStream != null)
                {
                    try
                    {
                        string jsonMessage = JsonSerializer.Serialize(message);
                        byte[] messageBytes = Encoding.UTF8.GetBytes(jsonMessage + "\n");
                        await _networkStream.WriteAsync(messageBytes, 0, messageBytes.Length, _cancellationTokenSource?.Token ?? CancellationToken.None);
                        await _networkStream.FlushAsync(_cancellationTokenSource?.Token ?? CancellationToken.None);
                        
                        OnOutput?.Invoke($"SPAKE2 message sent via WiFi Direct (existing connection): {message.Type} (sessionId: {message.SessionId})");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        OnOutput?.Invoke($"Error sending via existing connection: {ex.Message}. Trying new connection...");
                    }
                }

                // Note: TCP server (listener) is listening for Cassiopeia to connect
                // Cassiopeia should be both discoverable (WiFi Direct) and listening (TCP server)
                OnOutput?.Invoke($"Cannot send SPAKE2 message: No active WiFi Direct connection.");
                return false;
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Error sending SPAKE2 message: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears the flags first and cancels the token before closing sockets, so loops that wake
        /// up from closed sockets see cancellation. Every field is null-checked, so repeated calls
        /// are harmless. The disconnected event fires on every call.
        /// </summary>
        public void StopListening()
        {
            try
            {
                _isListening = false;
                _isConnected = false;

                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;

                _networkMonitorTimer?.Stop();
                _networkMonitorTimer?.Dispose();
                _networkMonitorTimer = null;

                _networkStream?.Close();
                _tcpClient?.Close();
                _tcpListener?.Stop();

                _networkStream = null;
                _tcpClient = null;
                _tcpListener = null;
                _connectedDeviceName = null;
                _localIpAddress = null;

                OnOutput?.Invoke("WiFi Direct listener stopped.");
                OnConnectionStatusChanged?.Invoke(false);
            }
            catch (Exception ex)
            {
                OnOutput?.Invoke($"Error stopping WiFi Direct listener: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Disposal is just a full stop of monitoring, the listener and any client.
            StopListening();
        }

        // SPAKE2 Message Format - 3 attributes only
        public class Spake2Message
        {
            /// <summary>
            /// Empty-string defaults keep missing JSON fields non-null. The read loop treats an
            /// empty Type as not a SPAKE2 message.
            /// </summary>
            public string Type { get; set; } = "";
            public string PublicValue { get; set; } = "";
            public string SessionId { get; set; } = "";
        }
    }
}
