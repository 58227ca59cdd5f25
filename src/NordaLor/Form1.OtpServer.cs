/*
 * Links this form to an OTP server over one TCP connection, which carries newline-terminated JSON
 * requests. ConnectToServerAsync opens the connection with retries and starts a receive loop and a
 * heartbeat loop, and DisconnectFromServer closes it. Generate and Fetch buttons send Generate
 * requests. OTPs that arrive go through HandleOtpReceived, which stores them, refreshes the
 * display and may send a Verify at once. The Verify button sends a Verify only after a series of
 * checks on the authentication window and the last OTP received. The connection flag, stream and
 * closing flag are shared across threads and read or changed under closeLock.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordaLor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Turning AutoSize off and docking to fill makes the label take up its whole layout cell,
        /// so MiddleLeft centres the text vertically in that cell.
        /// </summary>
        private Label CreateLabel(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = SystemColors.ControlText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false
            };
        }

        /// <summary>
        /// Vertical scroll bars are set only for multiline boxes, because a single-line box would
        /// not use them.
        /// </summary>
        private void ConfigureTextBox(TextBox textBox, string defaultText, bool readOnly = false, bool multiline = false)
        {
            textBox.Text = defaultText;
            textBox.Dock = DockStyle.Fill;
            textBox.BackColor = Color.White;
            textBox.ForeColor = SystemColors.ControlText;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.ReadOnly = readOnly;
            textBox.Multiline = multiline;
            if (multiline)
            {
                textBox.ScrollBars = ScrollBars.Vertical;
            }
        }

        /// <summary>
        /// Gives list boxes the same white, single-border look that ConfigureTextBox gives text
        /// boxes.
        /// </summary>
        private void ConfigureListBox(ListBox listBox)
        {
            listBox.Dock = DockStyle.Fill;
            listBox.BackColor = Color.White;
            listBox.ForeColor = SystemColors.ControlText;
            listBox.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Adds padding and a border so the connection status reads as a framed field, not as a
        /// plain caption.
        /// </summary>
        private void ConfigureConnectionLabel()
        {
            labelConnection.Dock = DockStyle.Fill;
            labelConnection.TextAlign = ContentAlignment.MiddleLeft;
            labelConnection.ForeColor = SystemColors.ControlText;
            labelConnection.BackColor = SystemColors.Control;
            labelConnection.Padding = new Padding(3);
            labelConnection.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Action buttons start disabled, so nothing is sent before a connection exists. If
        /// otpManager exists, it is seeded with a fixed value and the grid is repainted to show it.
        /// </summary>
        private void SetInitialState()
        {
            buttonGenerate.Enabled = false;
            buttonVerify.Enabled = false;
            buttonFetch10OTPs.Enabled = false;

            if (otpManager != null)
            {
                otpManager.AddOtp("5555555555");
                gridPanel.Invalidate();
            }
        }

        /// <summary>
        /// Handles an OTP that has arrived. An empty value, or a form that is closing or has no
        /// handle, is logged and dropped. Otherwise the OTP is stored off the UI thread, shown,
        /// and, while connected, sent back for verification. Because this is async void, any
        /// exception escaping it would surface on the caller's context, which is why every stage
        /// has its own catch.
        /// </summary>
        private async void HandleOtpReceived(string otp)
        {
            if (string.IsNullOrEmpty(otp) || isFormClosing || IsDisposed || !IsHandleCreated)
            {
                Logger.Log($"HandleOtpReceived skipped: OTP={otp}, isFormClosing={isFormClosing}, IsDisposed={IsDisposed}, IsHandleCreated={IsHandleCreated}", txtOutput);
                return;
            }

            try
            {
                // Storing the OTP runs on a pool thread. lastOtpReceivedAt and lastOtpValue are
                // set here because VerifyOTP later compares against both.
                await Task.Run(() =>
                {
                    Logger.Log($"HandleOtpReceived: Processing OTP={otp}, otpManager={(otpManager == null ? "null" : "valid")}", txtOutput);
                    if (otpManager == null)
                    {
                        Logger.Log("HandleOtpReceived error: otpManager is null", txtOutput);
                        return;
                    }
                    otpManager.AddOtp(otp);
                    lastOtpReceivedAt = DateTime.Now;
                    lastOtpValue = otp;
                    Logger.Log($"HandleOtpReceived: OTP {otp} added to otpManager", txtOutput);
                });

                // A failure in the display update is caught on its own so that it cannot stop the
                // auto-verify that follows.
                try
                {
                    Logger.Log($"HandleOtpReceived: Updating UI for OTP={otp}", txtOutput);
                    UpdateOtpDisplay(otp);
                }
                catch (Exception uiEx)
                {
                    Logger.Log($"HandleOtpReceived: UI update failed for OTP={otp}: {uiEx.Message}", txtOutput);
                }

                // Only auto-verify if the Time Window is still valid
                if (isTcpConnected)
                {
                    try
                    {
                        // Auto-verify stops here once the authentication window has closed. The
                        // OTP stays stored and displayed, but nothing is sent.
                        if (!IsAuthWindowActive())
                        {
                            Logger.Log("Auto-verify skipped: Authentication window expired or not started.", txtOutput);
                            return;
                        }

                        // The connection state is checked again under closeLock, since a
                        // disconnect may have happened while the OTP was being stored.
                        lock (closeLock)
                        {
                            if (!isTcpConnected || tcpStream == null || isFormClosing)
                            {
                                return;
                            }
                        }

                        // A blank user id becomes "default". The hash field carries a value that
                        // Compute1024BitHashBinary derives from the OTP.
                        var request = new ClientRequest
                        {
                            Command = "Verify",
                            UserId = string.IsNullOrWhiteSpace(textBoxUserId.Text) ? "default" : textBoxUserId.Text,
                            ClientType = "DravonixApp",
                            Otp = otp,
                            Hash = Compute1024BitHashBinary(otp)
                        };
                        // The trailing newline ends the message, so each request takes up exactly
                        // one line on the stream.
                        string requestJson = JsonSerializer.Serialize(request) + "\n";
                        byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson);

                        await tcpStream.WriteAsync(requestBytes, 0, requestBytes.Length);
                        await tcpStream.FlushAsync();
                        // lastVerifySentOtp is set only after the write and flush succeed, so a
                        // failed send leaves it unchanged.
                        lastVerifySentOtp = otp;
                        Logger.Log($"Auto-verified OTP after NFC read: {otp}", txtOutput);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Auto-verify after NFC read failed: {ex.Message}", txtOutput);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"HandleOtpReceived error: {ex.Message}", txtOutput);
            }
        }

        /// <summary>
        /// Updates the OTP text box and repaints the grid. When called from a worker thread, it
        /// calls itself again through Invoke, which blocks until the UI thread has run it; the
        /// original call then returns.
        /// </summary>
        private void UpdateOtpDisplay(string otp)
        {
            if (InvokeRequired)
            {
                try
                {
                    Invoke(new Action<string>(UpdateOtpDisplay), otp);
                }
                catch (Exception ex)
                {
                    Logger.Log($"UpdateOtpDisplay: Invoke failed for OTP={otp}: {ex.Message}", txtOutput);
                }
                return;
            }

            try
            {
                Logger.Log($"UpdateOtpDisplay: Entered for OTP={otp}", txtOutput);
                // Nothing is touched while the form is hidden, closing or disposed.
                if (isFormClosing || IsDisposed || !IsHandleCreated || !Visible)
                {
                    Logger.Log($"UpdateOtpDisplay skipped: isFormClosing={isFormClosing}, IsDisposed={IsDisposed}, IsHandleCreated={IsHandleCreated}, Visible={Visible}", txtOutput);
                    return;
                }

                // Each control is checked on its own, so a text box that is not ready does not
                // stop the grid repaint, and the reverse.
                if (textBoxOTP != null && !textBoxOTP.IsDisposed && textBoxOTP.IsHandleCreated && textBoxOTP.Visible)
                {
                    textBoxOTP.Text = otp;
                    Logger.Log($"UpdateOtpDisplay: Updated textBoxOTP with OTP={otp}", txtOutput);
                }
                else
                {
                    Logger.Log($"UpdateOtpDisplay: textBoxOTP not ready: IsDisposed={textBoxOTP?.IsDisposed}, IsHandleCreated={textBoxOTP?.IsHandleCreated}, Visible={textBoxOTP?.Visible}", txtOutput);
                }

                // The grid repaints only when it has a handle and a non-zero size. For example, a
                // grid of width 0 is logged and skipped.
                if (gridPanel != null && !gridPanel.IsDisposed && gridPanel.IsHandleCreated && gridPanel.Width > 0 && gridPanel.Height > 0 && gridPanel.Visible)
                {
                    gridPanel.Invalidate();
                    Logger.Log($"UpdateOtpDisplay: Invalidated gridPanel for OTP={otp}", txtOutput);
                }
                else
                {
                    Logger.Log($"UpdateOtpDisplay: gridPanel not ready: IsDisposed={gridPanel?.IsDisposed}, IsHandleCreated={gridPanel?.IsHandleCreated}, Width={gridPanel?.Width}, Height={gridPanel?.Height}, Visible={gridPanel?.Visible}", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"UpdateOtpDisplay error: {ex.Message}", txtOutput);
            }
        }

        /// <summary>
        /// Acts as a toggle. When already connected, it disconnects and returns. Otherwise it tries
        /// up to three times to connect, then sends a heartbeat and starts the receive and
        /// heartbeat loops. The whole body runs on a pool thread.
        /// </summary>
        private async Task ConnectToServerAsync()
        {
            string serverIp = textBoxIP.Text, portText = textBoxPort.Text, userId = textBoxUserId.Text; // read on the UI thread
            await Task.Run(async () =>
            {
                // The closing check and the toggle are done under closeLock, so a close or
                // disconnect cannot slip in between the check and the action.
                lock (closeLock)
                {
                    if (isFormClosing || IsDisposed)
                    {
                        return;
                    }
                    if (isTcpConnected)
                    {
                        DisconnectFromServer();
                        return;
                    }
                }

                // port is declared outside the loop so the catch blocks can include it in their
                // log lines.
                int port = 0;
                int maxRetries = 3;
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        // A bad port ends the loop at once, without a retry. For example, "70000"
                        // or "abc" logs one message and makes no connection attempt.
                        if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
                        {
                            Logger.Log("Invalid port number", txtOutput);
                            break;
                        }

                        Logger.Log($"Attempting to connect to {serverIp}:{port} (Attempt {attempt})", txtOutput);
                        // A new TcpClient is made for each attempt. The failed one is closed in
                        // the catch blocks below.
                        tcpClient = new TcpClient();
                        // Blocking reads and writes on the socket give up after 30 000 ms.
                        tcpClient.ReceiveTimeout = 30000; // 30 seconds
                        tcpClient.SendTimeout = 30000; // 30 seconds
                        await tcpClient.ConnectAsync(serverIp, port);
                        tcpStream = tcpClient.GetStream();
                        // The flag is set before the first heartbeat because SendHeartbeatAsync
                        // does nothing unless isTcpConnected is true and tcpStream is set.
                        isTcpConnected = true;
                        UpdateConnectionStatus();

                        Logger.Log($"Connected to server at {serverIp}:{port}", txtOutput);

                        // Send an immediate heartbeat to register the session
                        try
                        {
                            await SendHeartbeatAsync();
                            Logger.Log($"Sent initial heartbeat to register session (UserId={userId})", txtOutput);
                        }
                        catch (Exception heartbeatEx)
                        {
                            Logger.Log($"Heartbeat send error: {heartbeatEx.Message}", txtOutput);
                        }

                        // Both background loops start only if the form is not closing. They share
                        // cancellationTokenSource and are tracked in asyncTasks.
                        lock (closeLock)
                        {
                            if (!isFormClosing)
                            {
                                // If the receive loop throws, the error is logged and the
                                // connection is torn down, which also ends the heartbeat loop at
                                // its next check.
                                var receiveTask = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await ReceiveServerOtp();
                                    }
                                    catch (Exception receiveEx)
                                    {
                                        Logger.Log($"Receive error: {receiveEx.Message} | StackTrace: {receiveEx.StackTrace}", txtOutput);
                                        DisconnectFromServer();
                                    }
                                }, cancellationTokenSource.Token);
                                asyncTasks.Add(receiveTask);

                                var heartbeatTask = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Each pass checks the connection under closeLock, then
                                        // waits 10 s, then sends. This gives roughly one heartbeat
                                        // every 10 s after the first one sent on connect.
                                        while (!cancellationTokenSource.Token.IsCancellationRequested)
                                        {
                                            lock (closeLock)
                                            {
                                                if (!isTcpConnected || isFormClosing)
                                                {
                                                    break;
                                                }
                                            }
                                            await Task.Delay(TimeSpan.FromSeconds(10), cancellationTokenSource.Token);
                                            await SendHeartbeatAsync();
                                            Logger.Log($"Heartbeat sent (UserId={userId})", txtOutput);
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Expected during shutdown
                                    }
                                    catch (Exception heartbeatEx)
                                    {
                                        Logger.Log($"Heartbeat loop error: {heartbeatEx.Message}", txtOutput);
                                    }
                                }, cancellationTokenSource.Token);
                                asyncTasks.Add(heartbeatTask);
                            }
                        }

                        // A successful connect leaves the loop straight away and skips the
                        // one-second delay below.
                        break;
                    }
                    catch (SocketException socketEx)
                    {
                        Logger.Log($"Socket error connecting to {serverIp}:{port}: {socketEx.Message} (ErrorCode: {socketEx.SocketErrorCode})", txtOutput);
                        tcpClient?.Close(); // the failed attempt's client: DisconnectFromServer only closes a connected one
                        // Only the last failed attempt calls DisconnectFromServer. Earlier
                        // failures fall through to the delay and try again.
                        if (attempt == maxRetries)
                        {
                            DisconnectFromServer();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Connection error to {serverIp}:{port}: {ex.Message}", txtOutput);
                        tcpClient?.Close(); // the failed attempt's client: DisconnectFromServer only closes a connected one
                        if (attempt == maxRetries)
                        {
                            DisconnectFromServer();
                            break;
                        }
                    }
                    finally
                    {
                        // The status label is refreshed after every attempt, whether it succeeded
                        // or failed.
                        UpdateConnectionStatus();
                    }
                    // The wait comes only after a failed first or second attempt, since success
                    // and the third failure both break first. So at most two 1 s waits occur.
                    await Task.Delay(1000);
                }
            });
        }

        /// <summary>
        /// Sends one Heartbeat carrying the user id, local and public addresses, and clientPort. It
        /// does nothing when not connected. Errors are logged and not rethrown, so the heartbeat
        /// loop keeps running after a failed send.
        /// </summary>
        private async Task SendHeartbeatAsync()
        {
            if (!isTcpConnected || tcpStream == null)
            {
                return;
            }

            try
            {
                string localIp = GetLocalIpAddress() ?? "0.0.0.0";
                string publicIp = (await GetPublicIpAddress()) ?? "0.0.0.0";
                string userId = "";
                textBoxUserId.InvokeIfRequired(() => userId = textBoxUserId.Text); // heartbeats run off the UI thread
                var hb = new ClientRequest
                {
                    Command = "Heartbeat",
                    UserId = string.IsNullOrWhiteSpace(userId) ? "default" : userId,
                    ClientType = "DravonixApp",
                    LocalIp = localIp,
                    Port = clientPort,
                    PublicIp = publicIp
                };
                string requestJson = JsonSerializer.Serialize(hb) + "\n";
                byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson);
                await tcpStream.WriteAsync(requestBytes, 0, requestBytes.Length);
                await tcpStream.FlushAsync();
            }
            catch (Exception ex)
            {
                Logger.Log($"SendHeartbeatAsync error: {ex.Message}", txtOutput);
            }
        }

        /// <summary>
        /// Can be called more than once. When not connected, it returns without doing anything. It
        /// closes the stream first, then the client, and clears both references. It runs entirely
        /// under closeLock, so it cannot overlap the connection checks made elsewhere under the
        /// same lock.
        /// </summary>
        private void DisconnectFromServer()
        {
            lock (closeLock)
            {
                if (!isTcpConnected)
                {
                    return;
                }

                try
                {
                    if (tcpStream != null)
                    {
                        tcpStream.Close();
                        tcpStream = null;
                    }
                    if (tcpClient != null)
                    {
                        tcpClient.Close();
                        tcpClient = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Disconnect error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }
                finally
                {
                    // The flag is cleared in finally, so even if Close throws, the form is treated
                    // as disconnected and the next connect starts fresh.
                    isTcpConnected = false;
                    // The status label and log are skipped while the form is closing or disposed.
                    if (!isFormClosing && !IsDisposed)
                    {
                        UpdateConnectionStatus();
                        Logger.Log("Disconnected from server", txtOutput);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one Generate request with Otp set to null, and puts the serverPort argument in the
        /// Port field. Unlike the heartbeat, it logs an error and then rethrows it, so callers
        /// decide whether to stop or continue.
        /// </summary>
        private async Task GenerateOTPAsync(string userId, int serverPort, TextBox txtOutput)
        {
            try
            {
                if (!isTcpConnected || tcpStream == null)
                {
                    Logger.Log("Cannot generate OTP: Not connected to server", txtOutput);
                    return;
                }
                string localIp = GetLocalIpAddress() ?? "0.0.0.0";
                string publicIp = (await GetPublicIpAddress()) ?? "0.0.0.0";
                var request = new ClientRequest
                {
                    Command = "Generate",
                    UserId = userId ?? "default",
                    ClientType = "DravonixApp",
                    LocalIp = localIp,
                    Port = serverPort,
                    PublicIp = publicIp,
                    Otp = null
                };
                string requestJson = JsonSerializer.Serialize(request) + "\n";
                byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson);
                await tcpStream.WriteAsync(requestBytes, 0, requestBytes.Length);
                await tcpStream.FlushAsync();
                Logger.Log($"Sent Generate request: {requestJson}", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Generate OTP error: {ex.Message}", txtOutput);
                throw;
            }
        }

        /// <summary>
        /// Handles the Generate button. It needs a user id. It connects first if there is no live
        /// connection, then opens the authentication window and sends a Generate request. The
        /// button is disabled during the send and turned back on in finally.
        /// </summary>
        private async void GenerateOTP(object sender, EventArgs e)
        {
            try
            {
                if (isFormClosing || IsDisposed)
                {
                    return;
                }
                if (string.IsNullOrEmpty(textBoxUserId.Text))
                {
                    Logger.Log("Please enter User ID", txtOutput);
                    return;
                }

                bool needsConnect;
                lock (closeLock)
                {
                    // The connection state is read once under closeLock. The result decides
                    // whether an automatic connect is tried first.
                    needsConnect = !isTcpConnected || tcpStream == null;
                }

                if (needsConnect)
                {
                    Logger.Log("Not connected to server. Attempting to connect...", txtOutput);
                    buttonConnect.InvokeIfRequired(() =>
                    {
                        buttonConnect.Enabled = false;
                    });

                    try
                    {
                        // ConnectToServerAsync does not report success, so the connection state is
                        // read again afterwards to find out.
                        await ConnectToServerAsync();

                        // 연결 결과 확인
                        bool connected = false;
                        lock (closeLock)
                        {
                            connected = isTcpConnected && tcpStream != null;
                        }

                        // When the connect fails, a warning message box tells the user what to
                        // check. The connect button is turned back on and no request is sent.
                        if (!connected)
                        {
                            Logger.Log("Failed to connect to server. Please check server settings and click '재접속' button.", txtOutput);
                            MessageBox.Show("서버에 연결할 수 없습니다.\n\n확인 사항:\n1. 서버(Sirius_Q)가 실행 중인지 확인\n2. IP 주소와 포트가 올바른지 확인\n3. 방화벽 설정 확인\n\n'재접속' 버튼을 클릭하여 수동으로 연결하세요.", 
                                "서버 연결 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            buttonConnect.InvokeIfRequired(() =>
                            {
                                buttonConnect.Enabled = true;
                            });
                            return;
                        }

                        Logger.Log("Successfully connected to server", txtOutput);
                        buttonConnect.InvokeIfRequired(() =>
                        {
                            // On success, the connect button's caption changes to its disconnect
                            // wording, matching the toggle behaviour of ConnectToServerAsync.
                            buttonConnect.Text = "연결 끊기";
                            buttonConnect.Enabled = true;
                        });
                    }
                    catch (Exception connectEx)
                    {
                        Logger.Log($"Auto-connection failed: {connectEx.Message}", txtOutput);
                        MessageBox.Show($"서버 자동 연결 실패: {connectEx.Message}\n\n'재접속' 버튼을 클릭하여 수동으로 연결하세요.", 
                            "연결 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        buttonConnect.InvokeIfRequired(() =>
                        {
                            buttonConnect.Enabled = true;
                        });
                        return;
                    }
                }

                lock (closeLock)
                {
                    if (isFormClosing || IsDisposed)
                    {
                        return;
                    }
                    buttonGenerate.Enabled = false;
                    Logger.Log("Disabled buttonGenerate", txtOutput);
                }

                // Start NFC Key auth time window before generating OTP
                lastNfcAuthAt = DateTime.Now;
                // The timestamp and timer are set before the request goes out. HandleOtpReceived
                // and VerifyOTP both refuse to send a Verify once IsAuthWindowActive reports the
                // window inactive.
                StartAuthTimer();
                Logger.Log("Authentication window started for WiFi Direct OTP", txtOutput);

                await GenerateOTPAsync(textBoxUserId.Text, clientPort, txtOutput);
                Logger.Log($"Generated OTP for {textBoxUserId.Text}: Waiting for server response and WiFi Direct OTP from Cassiopeia", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Generate OTP error: {ex.Message}", txtOutput);
            }
            finally
            {
                // The button is turned back on after success, after an error, and after the early
                // return on closing. Returns before this try block leave the button as it was.
                lock (closeLock)
                {
                    if (!isFormClosing && !IsDisposed)
                    {
                        buttonGenerate.Enabled = true;
                        Logger.Log("Re-enabled buttonGenerate", txtOutput);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Verify button. The checks run in this order: input present, connected,
        /// authentication window open, no second NFC tag pending, OTP equal to the latest received,
        /// and OTP received after the latest NFC key. Only then is a Verify sent. The first failed
        /// check logs its reason and ends the method.
        /// </summary>
        private async void VerifyOTP(object sender, EventArgs e)
        {
            string userId = textBoxUserId.Text, otpText = textBoxOTP?.Text; // read on the UI thread
            await Task.Run(async () =>
            {
                lock (closeLock)
                {
                    if (isFormClosing || IsDisposed)
                    {
                        return;
                    }

                    // This check and the one before it happen before the button is disabled, so
                    // these returns leave the button's state unchanged.
                    if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(otpText))
                    {
                        Logger.Log("Please enter both User ID and OTP", txtOutput);
                        return;
                    }
                }

                try
                {
                    // Returns from here on pass through finally, which turns the button back on.
                    buttonVerify.InvokeIfRequired(() =>
                    {
                        buttonVerify.Enabled = false;
                        Logger.Log("Disabled buttonVerify", txtOutput);
                    });

                    lock (closeLock)
                    {
                        // The exception goes to the catch below, which logs it. It does not escape
                        // the handler.
                        if (!isTcpConnected || isFormClosing)
                        {
                            throw new InvalidOperationException("Not connected to server or form is closing");
                        }
                    }

                    if (!IsAuthWindowActive())
                    {
                        Logger.Log("Verification blocked: Authentication time window expired. Please re-authenticate via NFC.", txtOutput);
                        UpdateAuthStatus(false);
                        return;
                    }

                    if (awaitingRetag)
                    {
                        Logger.Log("Verification blocked: Awaiting second NFC tag within 60s.", txtOutput);
                        UpdateAuthStatus(false);
                        return;
                    }

                    // Require the user to verify the most recently issued OTP.
                    if (!string.IsNullOrEmpty(lastOtpValue) && otpText != lastOtpValue)
                    {
                        // This check runs only once an OTP has been received. For example, with
                        // lastOtpValue "123456" and "123457" typed in, nothing is sent.
                        Logger.Log("Verification blocked: OTP does not match the latest server OTP.", txtOutput);
                        UpdateAuthStatus(false);
                        return;
                    }

                    // Block OTPs that were received before the latest NFC key auth.
                    if (lastNfcKeyAt.HasValue && lastOtpReceivedAt.HasValue && lastOtpReceivedAt < lastNfcKeyAt)
                    {
                        // For example, an OTP received at 10:00:02 with the NFC key at 10:00:05 is
                        // refused, because the OTP came before the key. It is refused only when
                        // both timestamps are set.
                        Logger.Log("Verification blocked: OTP was issued before the latest NFC auth, request a new OTP.", txtOutput);
                        UpdateAuthStatus(false);
                        return;
                    }

                    var request = new ClientRequest
                    {
                        Command = "Verify",
                        UserId = userId,
                        ClientType = "DravonixApp",
                        Otp = otpText,
                        Hash = Compute1024BitHashBinary(otpText)
                    };
                    string requestJson = JsonSerializer.Serialize(request);
                    byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson + "\n");

                    if (tcpStream != null)
                    {
                        await tcpStream.WriteAsync(requestBytes, 0, requestBytes.Length);
                        await tcpStream.FlushAsync();
                        Logger.Log($"Sent Verify request: {requestJson}", txtOutput);
                        // Record which OTP we just asked the server to verify
                        lastVerifySentOtp = request.Otp;
                        // The OTP and the time of the request are stored only after a successful
                        // write and flush.
                        lastVerifySentAt = DateTime.Now;
                    }
                    else
                    {
                        Logger.Log("Verify OTP error: tcpStream is null", txtOutput);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Verify OTP error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }
                finally
                {
                    lock (closeLock)
                    {
                        if (!isFormClosing && !IsDisposed)
                        {
                            buttonVerify.InvokeIfRequired(() =>
                            {
                                buttonVerify.Enabled = true;
                                Logger.Log("Re-enabled buttonVerify", txtOutput);
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Handles the Fetch button. It clears the stored OTPs, then sends ten Generate requests
        /// 500 ms apart, about 5 s in all, from a pool thread.
        /// </summary>
        private async void Fetch10OTPs(object sender, EventArgs e)
        {
            await Task.Run(async () =>
            {
                try
                {
                    lock (closeLock)
                    {
                        if (isFormClosing || IsDisposed)
                        {
                            Logger.Log("Fetch10OTPs skipped: Form closing or disposed", txtOutput);
                            return;
                        }
                        if (string.IsNullOrEmpty(textBoxUserId.Text))
                        {
                            Logger.Log("Please enter User ID", txtOutput);
                            return;
                        }
                    }

                    buttonFetch10OTPs.InvokeIfRequired(() =>
                    {
                        buttonFetch10OTPs.Enabled = false;
                        Logger.Log("Disabled buttonFetch10OTPs", txtOutput);
                    });

                    lock (closeLock)
                    {
                        if (!isTcpConnected || isFormClosing)
                        {
                            Logger.Log("Fetch10OTPs failed: Not connected to server or form closing", txtOutput);
                            return;
                        }
                    }

                    // The stored list is cleared first, so it fills only with OTPs that arrive in
                    // reply to this batch.
                    otpManager?.ClearOtps();
                    Logger.Log("Fetching 10 OTPs...", txtOutput);
                    for (int i = 0; i < 10; i++)
                    {
                        // Cancellation and closing are checked before each request, so a shutdown
                        // stops the batch at the next iteration.
                        lock (closeLock)
                        {
                            if (cancellationTokenSource.Token.IsCancellationRequested || isFormClosing)
                            {
                                Logger.Log($"Fetch10OTPs cancelled at iteration {i + 1}", txtOutput);
                                return;
                            }
                        }
                        try
                        {
                            // Generate OTP and request it from server
                            await GenerateOTPAsync(textBoxUserId.Text, clientPort, txtOutput);
                            Logger.Log($"Requested OTP {i + 1}", txtOutput);
                            // If cancellation happens during this delay, the catch below logs it
                            // as an iteration error. The check at the top of the next iteration
                            // then ends the loop.
                            await Task.Delay(500, cancellationTokenSource.Token);
                        }
                        catch (Exception innerEx)
                        {
                            // A failed request is logged and the loop moves on to the next one. A
                            // connection that has dropped therefore produces up to ten logged
                            // errors, not one.
                            Logger.Log($"Fetch10OTPs error at iteration {i + 1}: {innerEx.Message} | StackTrace: {innerEx.StackTrace}", txtOutput);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("Fetch OTPs cancelled", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Fetch OTPs error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }
                finally
                {
                    lock (closeLock)
                    {
                        if (!isFormClosing && !IsDisposed)
                        {
                            buttonFetch10OTPs.InvokeIfRequired(() =>
                            {
                                buttonFetch10OTPs.Enabled = true;
                                Logger.Log("Re-enabled buttonFetch10OTPs", txtOutput);
                            });
                        }
                    }
                }
            });
        }
    }
}
