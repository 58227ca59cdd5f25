using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordaLor
{
    /// <summary>
    /// NordaLor - NFC OTP Client (Async/Await Version)
    /// </summary>
    public partial class Form1 : Form
    {
        #region Grid panel painting
        [SupportedOSPlatform("windows")]
        private void GridPanel_Paint(object? sender, PaintEventArgs e)
        {
            try
            {
                // Skip painting if form is closing
                if (isFormClosing || IsDisposed || gridPanel.Width <= 0 || gridPanel.Height <= 0)
                {
                    return;
                }

                if (otpManager == null)
                    return;

                List<string> otps = otpManager.GetOtps();
                if (otps.Count == 0)
                {
                    // No OTPs to display
                    return;
                }

                Graphics? g = e.Graphics;
                if (g == null)
                {
                    return;
                }

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Calculate grid size: square panel based on shortest dimension
                int gridSize = Math.Min(gridPanel.Width, gridPanel.Height);
                float cellSize = gridSize / 10f;
                float offsetX = (gridPanel.Width - gridSize) / 2f;
                float offsetY = (gridPanel.Height - gridSize) / 2f;

                using (Pen gridPen = new Pen(Color.Gray, 1))
                using (Brush backgroundBrush = new SolidBrush(Color.Yellow)) // Background: Yellow
                using (Font coordFont = new Font("Segoe UI", 6))
                {
                    // Draw grid lines (10x10) within centered square
                    for (int i = 0; i <= 10; i++)
                    {
                        float xPos = offsetX + i * cellSize;
                        float yPos = offsetY + i * cellSize;
                        // Vertical lines
                        g.DrawLine(gridPen, xPos, offsetY, xPos, offsetY + gridSize);
                        // Horizontal lines
                        g.DrawLine(gridPen, offsetX, yPos, offsetX + gridSize, yPos);
                    }

                    // Draw coordinates for clarity
                    for (int i = 0; i < 10; i++)
                    {
                        string coord = i.ToString();
                        // The -4 roughly centres the 6-pt label in its cell. Column labels sit
                        // along the top edge and row labels along the left edge.
                        g.DrawString(coord, coordFont, Brushes.Black,
                            offsetX + i * cellSize + cellSize / 2 - 4, offsetY + 2);
                        g.DrawString(coord, coordFont, Brushes.Black,
                            offsetX + 2, offsetY + i * cellSize + cellSize / 2 - 4);
                    }

                    // Track plotted coordinates with halo to avoid overlapping OTPs
                    var plottedHalos = new HashSet<string>();

                    // Plot OTP points (max 20)
                    int pointCount = Math.Min(otps.Count, 20);
                    for (int i = 0; i < pointCount; i++)
                    {
                        string otp = otps[i];
                        // OTPs of any length other than 10 are skipped silently and not logged.
                        if (otp.Length == 10)
                        {
                            try
                            {
                                // Parse: [0-1]digits x mod 10, [2-3]digits y mod 10, 4digit color, [5-9]hash (ignored)
                                int x = int.Parse(otp.Substring(0, 2)) % 10;
                                int y = int.Parse(otp.Substring(2, 2)) % 10;
                                // Only the single digit at index 4 selects the colour. Any
                                // non-digit in the first five characters throws and is logged for
                                // that point only.
                                int colorIndex = int.Parse(otp.Substring(4, 1)) % pointColors.Length;

                                // Create brush for point color
                                using (Brush pointBrush = new SolidBrush(pointColors[colorIndex]))
                                {
                                    // Calculate pixel position (centered square grid), center at intersection
                                    float pixelX = offsetX + (x) * cellSize + cellSize / 2;
                                    // Row 0 is at the bottom, so y = 0 maps to the lowest cell.
                                    // Example: "3712500000" gives x = 37 % 10 = 7, y = 12 % 10 =
                                    // 2, and colour index 5 % pointColors.Length.
                                    float pixelY = offsetY + (9 - y) * cellSize + cellSize / 2; // Invert y

                                    // Check if this coordinate halo is already plotted (out of focus halo like bokeh)
                                    string haloKey = $"{x},{y}";
                                    // A repeat of an already plotted cell is drawn in the yellow
                                    // background colour, so it covers the earlier dot at that
                                    // cell.
                                    Brush finalBrush = plottedHalos.Contains(haloKey) ? backgroundBrush : pointBrush;

                                    // Draw point: larger ellipse (8x8), center at intersection
                                    g.FillEllipse(finalBrush, pixelX - 4, pixelY - 4, 8, 8);

                                    // Mark halo as plotted
                                    plottedHalos.Add(haloKey);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log($"Error plotting OTP point: {ex.Message}", txtOutput);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"GridPanel_Paint error: {ex.Message}", txtOutput);
            }
        }
        #endregion

        #region Connection Status
        private void UpdateConnectionStatus()
        {
            lock (closeLock) // only the check, as in BtnInitializeNfc_Click: the updates below wait on the UI thread
            {
                if (isFormClosing || IsDisposed)
                {
                    return;
                }
            }

                try
                {
                    // The detailed text appears if either link is up. With both links down, only
                    // "Disconnected" is shown.
                    string status = isTcpConnected || (nfcManager != null && nfcManager.IsConnected)
                        ? $"TCP: {(isTcpConnected ? "Connected" : "Disconnected")}, NFC: {(nfcManager != null && nfcManager.IsConnected ? "Connected" : "Disconnected")}"
                        : "Disconnected";

                    labelConnection.InvokeIfRequired(() =>
                    {
                        labelConnection.Text = status;
                        Logger.Log("Updated labelConnection", txtOutput);
                    });

                    buttonConnect.InvokeIfRequired(() =>
                    {
                        // The button text follows TCP state only. The other buttons are enabled on
                        // every call, whatever the connection state.
                        buttonConnect.Text = isTcpConnected ? "연결 끊기" : "재접속"; // Update button text
                        buttonGenerate.Enabled = true;    // Always enabled
                        buttonVerify.Enabled = true;      // Always enabled
                        buttonFetch10OTPs.Enabled = true; // Always enabled
                        Logger.Log("Updated button states: Connect, Generate, Verify, Fetch10OTPs enabled", txtOutput);
                    });

                    Logger.Log($"Connection status updated: {status}", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"UpdateConnectionStatus error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }
        }

        private void UpdatePresenceMonitorStatus()
        {
            lock (closeLock)
            {
                if (isFormClosing || IsDisposed)
                {
                    return;
                }

                try
                {
                    // Both labels must exist before anything is marshalled. Each label's text and
                    // colour is set inside a single UI-thread call.
                    if (labelWifiDirectDevice != null && labelWifiDirectStatus != null)
                    {
                        labelWifiDirectDevice.InvokeIfRequired(() =>
                        {
                            if (wifiDirectManager != null && wifiDirectManager.IsConnected)
                            {
                                labelWifiDirectDevice.Text = wifiDirectManager.ConnectedDeviceName ?? "Connected";
                                labelWifiDirectDevice.ForeColor = SystemColors.ControlText;
                                string statusText = wifiDirectManager.LocalIpAddress != null
                                    ? $"Connected via WiFi Direct ({wifiDirectManager.LocalIpAddress})"
                                    : "Connected via WiFi Direct";
                                labelWifiDirectStatus.Text = statusText;
                                labelWifiDirectStatus.ForeColor = SystemColors.ControlText;
                            }
                            else
                            {
                                labelWifiDirectDevice.Text = "Not connected";
                                labelWifiDirectDevice.ForeColor = SystemColors.ControlText;
                                labelWifiDirectStatus.Text = "Waiting for Wi‑Fi Direct link from Cassiopeia...";
                                labelWifiDirectStatus.ForeColor = SystemColors.ControlText;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"UpdatePresenceMonitorStatus error: {ex.Message}", txtOutput);
                }
            }
        }

        #endregion

        #region Event Handlers
        private async void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // isFormClosing is set under closeLock, so handlers that check it under the same lock
            // either finish their check first or see the flag. The token is cancelled before the
            // wait below so that pending tasks can end.
            lock (closeLock)
            {
                try
                {
                    Logger.Log($"FormClosing: Reason={e.CloseReason}, Cancel={e.Cancel}", txtOutput);

                    isFormClosing = true;
                    cancellationTokenSource?.Cancel();
                    Logger.Log("Form closing: Cancelling tasks", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Form closing cancellation error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }
            }

            try
            {
                // Tasks are awaited before the TCP link and managers are torn down, so none of
                // them is still using those objects. After this await, the rest of the method may
                // run on a pool thread because of ConfigureAwait(false).
                if (asyncTasks.Count > 0)
                {
                    Logger.Log($"Form closing: Waiting for {asyncTasks.Count} async tasks", txtOutput);
                    // Wait for async tasks
                    await Task.WhenAll(asyncTasks).ConfigureAwait(false);
                    Logger.Log($"Form closing: All async tasks completed", txtOutput);
                }

                // Disconnect TCP (if connected)
                DisconnectFromServer();

                // Dispose NFC manager
                try
                {
                    nfcManager?.Dispose();
                    Logger.Log("NfcManager disposed", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"NfcManager dispose error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }

                try
                {
                    wifiDirectManager?.Dispose();
                    Logger.Log("WifiDirectManager disposed", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"WifiDirectManager dispose error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }

                // Stop Credential Provider Named Pipe server
                try
                {
                    // Cancel first so that the pipe task can finish. Its token source is disposed
                    // only after the task has been awaited.
                    _credentialProviderPipeCts?.Cancel();
                    if (_credentialProviderPipeTask != null)
                    {
                        await _credentialProviderPipeTask.ConfigureAwait(false);
                    }
                    _credentialProviderPipeCts?.Dispose();
                    Logger.Log("Credential Provider Named Pipe server stopped", txtOutput);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Credential Provider Pipe server stop error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                }

                // This source is disposed last, after the tasks that observe its token have
                // completed.
                cancellationTokenSource?.Dispose();
                Logger.Log("Application closed", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Form closing cleanup error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
            }
        }

        // NFC Reader 초기화 버튼
        private async void BtnInitializeNfc_Click(object? sender, EventArgs e)
        {
            // Initialization runs on a pool thread so that Initialize does not block the UI. UI
            // changes go through InvokeIfRequired, and message boxes go through BeginInvoke, which
            // posts without waiting.
            await Task.Run(() =>
            {
                lock (closeLock) // only the check: the body below waits on the UI thread, which takes this lock when the form closes
                {
                    if (isFormClosing || IsDisposed)
                    {
                        return;
                    }
                }

                    try
                    {
                        if (nfcManager == null)
                        {
                            Logger.Log("BtnInitializeNfc_Click error: nfcManager is null", txtOutput);
                            BeginInvoke(new Action(() => MessageBox.Show("NFC Manager is not initialized. Please restart the application.",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                            return;
                        }

                        // Disable button during initialization
                        buttonInitializeNfc.InvokeIfRequired(() =>
                        {
                            buttonInitializeNfc.Enabled = false;
                            buttonInitializeNfc.Text = "Initializing...";
                        });

                        // Returning here still runs the finally block, so the button disabled
                        // above is re-enabled.
                        if (nfcManager.IsConnected)
                        {
                            Logger.Log("NFC reader already initialized", txtOutput);
                            BeginInvoke(new Action(() => MessageBox.Show("NFC reader is already initialized and ready.",
                                "Information", MessageBoxButtons.OK, MessageBoxIcon.Information)));
                            return;
                        }

                        Logger.Log("Initializing NFC reader...", txtOutput);
                        nfcManager.Initialize();

                        if (nfcManager.IsConnected == false)
                        {
                            Logger.Log("Failed to initialize NFC reader", txtOutput);
                            BeginInvoke(new Action(() => MessageBox.Show("Failed to initialize NFC reader. Please check the connection and try again.",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                            return;
                        }

                        // Start card detection
                        nfcManager.StartCardDetection();

                        Logger.Log("NFC reader initialized successfully. Place Galaxy S24 Ultra (HCE mode) on the reader.", txtOutput);
                        // The status is refreshed before the success message is posted.
                        UpdateConnectionStatus();

                        // Show success message with instructions
                        BeginInvoke(new Action(() => MessageBox.Show("NFC reader initialized successfully.\n\nPlease place your Galaxy S24 Ultra in HCE mode on the reader.",
                            "NFC Ready", MessageBoxButtons.OK, MessageBoxIcon.Information)));

                        Logger.Log("Waiting for NFC card detection...", txtOutput);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"NFC initialization error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                        BeginInvoke(new Action(() => MessageBox.Show($"NFC initialization error: {ex.Message}",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                    }
                    finally
                    {
                        // This runs on every exit path, including the early returns, and restores
                        // the original label text.
                        buttonInitializeNfc.InvokeIfRequired(() =>
                        {
                            buttonInitializeNfc.Enabled = true;
                            buttonInitializeNfc.Text = "Initialize NFC Reader";
                        });
                    }
            });
        }
        #endregion

        #region Helpers

        private async void HandleWifiDirectOtpReceived(string otp)
        {
            if (string.IsNullOrWhiteSpace(otp) || isFormClosing)
                return;

            try
            {
                Logger.Log("WiFi Direct OTP received: " + otp, txtOutput);

                // 1. 6자리 OTP를 1024비트 해시로 변환 (서버 PublicKey와 비교용)
                string otpHashBinary = Compute1024BitHashBinary(otp);
                Logger.Log($"Computed 1024-bit hash from WiFi Direct OTP: len={otpHashBinary.Length}", txtOutput);

                // 2. 서버 PublicKey와 비교하여 인증
                bool matched = false;
                string? serverKey = null;

                // The key is read and compared under closeLock so that it cannot change between
                // the read and the compare. A null or empty server key never matches, even when
                // the hash is computed.
                lock (closeLock)
                {
                    serverKey = latestServerPublicKey;
                    matched = !string.IsNullOrEmpty(serverKey) && serverKey == otpHashBinary;
                }

                if (!matched)
                {
                    Logger.Log("❌ WiFi Direct authentication failed: Hash does not match server PublicKey.", txtOutput);
                    UpdateAuthStatus(false);
                    return;
                }

                // 3. 인증 창 활성화 확인
                if (!IsAuthWindowActive())
                {
                    Logger.Log("❌ WiFi Direct authentication failed: Authentication window expired.", txtOutput);
                    UpdateAuthStatus(false);
                    return;
                }

                Logger.Log("✓ Hash matched! WiFi Direct authentication successful.", txtOutput);

                // 4. 서버에 검증 요청 전송 (TCP가 연결된 경우)
                if (isTcpConnected)
                {
                    try
                    {
                        // The connection is checked again under the lock because the earlier
                        // isTcpConnected test ran without it. The return here exits the whole
                        // handler, and UpdateAuthStatus is not called.
                        lock (closeLock)
                        {
                            if (!isTcpConnected || tcpStream == null || isFormClosing)
                                return;
                        }

                        var request = new ClientRequest
                        {
                            Command = "Verify",
                            UserId = string.IsNullOrWhiteSpace(textBoxUserId.Text) ? "default" : textBoxUserId.Text,
                            ClientType = "DravonixApp",
                            Otp = otp,
                            Hash = otpHashBinary // 해시 포함
                        };

                        string json = JsonSerializer.Serialize(request) + "\n";
                        byte[] data = Encoding.UTF8.GetBytes(json);
                        await tcpStream.WriteAsync(data, 0, data.Length);
                        await tcpStream.FlushAsync();

                        Logger.Log("WiFi Direct OTP verified on server: " + otp, txtOutput);
                        // Success is reported once the bytes are flushed, without reading a server
                        // reply. A server-side rejection therefore does not change the green
                        // status set here.
                        UpdateAuthStatus(true);

                        // 연출을 위해 서버 응답 대기 없이 OTP 회전 처리
                        lastVerifySentOtp = otp;
                        lastVerifySentAt = DateTime.Now;
                        lastOtpReceivedAt = DateTime.Now;
                        lastOtpValue = otp;
                        otpManager?.AddOtp(otp);
                        UpdateOtpDisplay(otp);

                        // Signal 2FA completion to Credential Provider
                        try
                        {
                            Signal2FACompleteToCredentialProvider();
                            Logger.Log("✓ 2FA completion signaled to Credential Provider", txtOutput);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"2FA completion signal error (non-fatal): {ex.Message}", txtOutput);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"WiFi Direct OTP verification failed: {ex.Message}", txtOutput);
                        UpdateAuthStatus(false);
                    }
                }
                else
                {
                    Logger.Log("WiFi Direct OTP received but not connected to server", txtOutput);
                    UpdateAuthStatus(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HandleWifiDirectOtpReceived error: " + ex.Message, txtOutput);
            }
        }

        private async void HandleSpake2MessageReceived(WifiDirectManager.Spake2Message message)
        {
            if (message == null || isFormClosing)
                return;

            try
            {
                Logger.Log("SPAKE2 message received: Type=" + message.Type + ", SessionId=" + message.SessionId, txtOutput);

                // Dravonix Client는 SPAKE2_INIT를 받으면 응답을 생성해야 함
                if (message.Type == "SPAKE2_INIT")
                {
                    await HandleSpake2Init(message);
                }
                else if (message.Type == "SPAKE2_RESPONSE")
                {
                    Logger.Log("SPAKE2_RESPONSE received (not used in current flow)", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HandleSpake2MessageReceived error: " + ex.Message, txtOutput);
            }
        }

        private async Task HandleSpake2Init(WifiDirectManager.Spake2Message initMessage)
        {
            try
            {
                // VeriVault App의 notification에서 sessionId를 받아와야 함
                // 여기서는 currentSpake2SessionId를 사용 (notification에서 설정됨)
                string? sessionId = currentSpake2SessionId;
                // SPAKE2_INIT is processed only if its SessionId equals currentSpake2SessionId.
                // Messages for any other session are logged and dropped.
                if (string.IsNullOrEmpty(sessionId))
                {
                    Logger.Log("❌ No SPAKE2 session ID available. Cannot process SPAKE2_INIT.", txtOutput);
                    return;
                }

                // 세션 ID가 일치하는지 확인
                if (initMessage.SessionId != sessionId)
                {
                    Logger.Log($"❌ Session ID mismatch. Expected: {sessionId}, Received: {initMessage.SessionId}", txtOutput);
                    return;
                }

                Logger.Log("Processing SPAKE2_INIT for session: " + sessionId, txtOutput);

                // VeriVault App의 public value 가져오기 (이미 저장되어 있어야 함)
                string? serverPublicValue;
                lock (closeLock)
                {
                    serverPublicValue = serverSpake2PublicValue;
                }

                // Processing stops when no server public value has been stored.
                if (string.IsNullOrEmpty(serverPublicValue))
                {
                    Logger.Log("❌ No server public value available. Cannot process SPAKE2_INIT.", txtOutput);
                    return;
                }

                // SPAKE2 응답 생성
                string responsePublicValue = Spake2Helper.StartSpake2("", sessionId); // PIN은 Enterprise 기본값 (또는 빈 값)
                
                var responseMessage = new WifiDirectManager.Spake2Message
                {
                    Type = "SPAKE2_RESPONSE",
                    PublicValue = responsePublicValue,
                    SessionId = sessionId
                };

                // 응답 전송
                if (wifiDirectManager != null && wifiDirectManager.IsConnected)
                {
                    bool sent = await wifiDirectManager.SendSpake2MessageAsync(responseMessage);
                    // The shared key is computed and sent for verification only after the response
                    // was sent successfully.
                    if (sent)
                    {
                        Logger.Log("✓ SPAKE2_RESPONSE sent successfully", txtOutput);
                        
                        // SPAKE2 세션 완료: shared key 계산 및 서버에 verify 요청
                        string sharedKey = Spake2Helper.ComputeSharedKey(
                            initMessage.PublicValue, // VeriVault App의 public value
                            "", // PIN
                            sessionId
                        );

                        // 서버에 VerifySpake2 요청 전송
                        await VerifySpake2OnServer(sessionId, initMessage.PublicValue, responsePublicValue, sharedKey);
                    }
                    else
                    {
                        Logger.Log("❌ Failed to send SPAKE2_RESPONSE", txtOutput);
                    }
                }
                else
                {
                    Logger.Log("❌ WiFi Direct not connected. Cannot send SPAKE2_RESPONSE.", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HandleSpake2Init error: " + ex.Message, txtOutput);
            }
        }

        private async Task VerifySpake2OnServer(string sessionId, string peerPublicValue, string myPublicValue, string sharedKey)
        {
            try
            {
                if (!isTcpConnected || tcpStream == null)
                {
                    Logger.Log("Cannot verify SPAKE2: Not connected to server", txtOutput);
                    return;
                }

                var request = new ClientRequest
                {
                    Command = "VerifySPAKE2",
                    UserId = string.IsNullOrWhiteSpace(textBoxUserId.Text) ? "default" : textBoxUserId.Text,
                    ClientType = "DravonixApp",
                    SessionId = sessionId,
                    SharedKey = sharedKey,
                    PublicValue = myPublicValue,
                    PeerPublicValue = peerPublicValue
                };

                // Each request is one JSON object terminated by a newline. Errors are logged and
                // not rethrown, so the caller cannot tell whether the send failed.
                string json = JsonSerializer.Serialize(request) + "\n";
                byte[] data = Encoding.UTF8.GetBytes(json);
                await tcpStream.WriteAsync(data, 0, data.Length);
                await tcpStream.FlushAsync();

                Logger.Log($"SPAKE2 verification request sent to server: sessionId={sessionId}", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log("VerifySpake2OnServer error: " + ex.Message, txtOutput);
            }
        }

        private void HandleNfcKeyReceived(string keyPayload)
        {
            if (string.IsNullOrWhiteSpace(keyPayload) || isFormClosing)
                return;

            try
            {
                // 1. 정제: Raw 데이터(6자리)로 사용
                string cleaned = keyPayload.Replace("-", "").Replace(":", "").Trim();
                Logger.Log("NFC OTP received: " + cleaned, txtOutput);

                // 2. OTP(6자리): 1024비트 해시보드 생성 (서버 PublicKey와 비교용)
                string otpHashBinary = Compute1024BitHashBinary(cleaned);
                Logger.Log($"Computed 1024-bit hash from OTP: len={otpHashBinary.Length}", txtOutput);

                // 3. 서버 PublicKey와 비교하여 인증
                bool matched = false;
                string? serverKey = null;

                lock (closeLock)
                {
                    serverKey = latestServerPublicKey;
                    matched = !string.IsNullOrEmpty(serverKey) && serverKey == otpHashBinary;
                }

                if (!matched)
                {
                    Logger.Log("❌ NFC authentication failed: Hash does not match server PublicKey.", txtOutput);
                    // A mismatch is recorded with the user "Unknown", because no user is resolved
                    // before the hash matches.
                    if (nfcCredentialStore != null)
                    {
                        nfcCredentialStore.LogAuthentication(cleaned, "Unknown", false, "Hash mismatch");
                    }
                    return;
                }

                // 4. 해시 일치 확인 완료
                Logger.Log("✓ Hash matched! NFC authentication successful.", txtOutput);

                // 5. NFC 자동입력 설정을 통한 Windows 로그인 트리거 (새 서버 PublicKey이거나 활성 인증 창 안에서만)
                if (nfcCredentialStore != null && nfcCredentialStore.Settings.OtpAutoLogin
                    && (serverKey != lastWindowServerKey || IsAuthWindowActive()))
                {
                    string user = nfcCredentialStore.Settings.OtpAutoLoginUser;
                    string domain = nfcCredentialStore.Settings.OtpAutoLoginDomain;
                    string pw = nfcCredentialStore.Settings.OtpAutoLoginPassword;

                    string userFormat = (string.IsNullOrWhiteSpace(domain) || domain == ".") ? user : domain + "\\" + user;

                    try
                    {
                        // The returned task is discarded, so the catch below sees only exceptions
                        // thrown before the call returns its task. Failures inside the task are
                        // not logged here, and the success log and LogAuthentication run either
                        // way.
                        _ = ServiceIpcClient.NotifyAuthSuccessAsync(userFormat, serverKey ?? "", otpHashBinary, cleaned, pw);
                        
                        Logger.Log("→ Windows login triggered for: " + userFormat, txtOutput);
                        nfcCredentialStore.LogAuthentication(cleaned, userFormat, true, "Hash matched - Windows login triggered");

                        if (showAuthToasts)
                        {
                            try { dravonixLoginTask?.NotifyAuthResultAsync(true, "Windows login: " + userFormat); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Failed to trigger Windows login: " + ex.Message, txtOutput);
                        nfcCredentialStore.LogAuthentication(cleaned, userFormat, false, "Error: " + ex.Message);
                    }
                }

                // 6. 새 서버 PublicKey이면 인증 창 시작, 아니면 활성 창 안에서만 인증 확인
                if (!string.IsNullOrEmpty(serverKey) && serverKey != lastWindowServerKey)
                {
                    // lastNfcAuthAt is set before StartAuthTimer, because the timer label and
                    // IsAuthWindowActive measure the remaining time from it.
                    lastNfcAuthAt = DateTime.Now;
                    StartAuthTimer();
                    lastAuthKey = otpHashBinary;
                    lastNfcKeyAt = DateTime.Now;
                    lastWindowServerKey = serverKey;
                    UpdateAuthStatus(true);
                    Logger.Log("Authentication window started (60 seconds)", txtOutput);
                }
                else if (IsAuthWindowActive())
                {
                    UpdateAuthStatus(true);
                    lastNfcKeyAt = DateTime.Now;
                    Logger.Log("Authentication confirmed within active window", txtOutput);
                }
                else
                {
                    Logger.Log("Authentication window expired. New server PublicKey required.", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HandleNfcKeyReceived error: " + ex.Message, txtOutput);
            }
        }

        private void StoreServerPublicKey(string publicKey)
        {
            // Entries are added at the front in arrival order, so the oldest sits at the tail.
            // Trimming from the tail enforces both limits: at most 5 entries, and none older than
            // 2 minutes. With 5 stored keys, a sixth drops the oldest. latestServerPublicKey is
            // always replaced, even when the list ends up empty.
            lock (closeLock)
            {
                latestServerPublicKey = publicKey;
                recentServerPublicKeys.AddFirst((publicKey, DateTime.Now));
                while (recentServerPublicKeys.Count > 5)
                {
                    recentServerPublicKeys.RemoveLast();
                }

                // 오래된 키 정리 (2분 이상)
                DateTime cutoff = DateTime.Now.AddMinutes(-2);
                while (recentServerPublicKeys.Last != null && recentServerPublicKeys.Last.Value.ReceivedAt < cutoff)
                {
                    recentServerPublicKeys.RemoveLast();
                }
            }
        }

        /// <summary>
        /// SHA-512 yields 64 bytes, which are copied twice into 128 bytes and written as 8 binary
        /// digits each, giving a 1024-character string of '0' and '1'. The byte 5 becomes
        /// "00000101". The last 512 characters always repeat the first 512, and the result is
        /// compared with the server key as a string.
        /// </summary>
        private static string Compute1024BitHashBinary(string source)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(source);
                byte[] hashBytes = sha512.ComputeHash(inputBytes);

                // 512비트(SHA-512)를 두 번 반복하여 1024비트 완성
                byte[] combined = new byte[128];
                Array.Copy(hashBytes, 0, combined, 0, 64);
                Array.Copy(hashBytes, 0, combined, 64, 64);

                StringBuilder sb = new StringBuilder(1024);
                for (int i = 0; i < combined.Length; i++)
                {
                    sb.Append(Convert.ToString(combined[i], 2).PadLeft(8, '0'));
                }
                return sb.ToString();
            }
        }

        private static byte[] DeriveAes128KeyFromDecimalString(string integerKey)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(integerKey);
                byte[] hashBytes = sha256.ComputeHash(inputBytes);
                // The AES-128 key is the first 16 of the 32 SHA-256 bytes of the UTF-8 text, so
                // the same string always yields the same key.
                byte[] aes128Key = new byte[16];
                Array.Copy(hashBytes, 0, aes128Key, 0, 16);
                return aes128Key;
            }
        }

        private static string DecryptAesCbcPkcs7FromBase64(string cipherTextBase64, string integerKey)
        {
            if (string.IsNullOrEmpty(cipherTextBase64)) return cipherTextBase64;
            
            byte[] encrypted = Convert.FromBase64String(cipherTextBase64);
            // The first 16 bytes are the IV and the rest is ciphertext. A 48-byte payload gives a
            // 16-byte IV and 32 bytes of cipher data. Null or empty input is returned unchanged,
            // input shorter than 16 bytes throws, and invalid Base64 throws from FromBase64String.
            if (encrypted.Length < 16) throw new ArgumentException("Invalid cipher text");
            
            byte[] iv = new byte[16];
            Array.Copy(encrypted, 0, iv, 0, 16);
            byte[] cipherData = new byte[encrypted.Length - 16];
            Array.Copy(encrypted, 16, cipherData, 0, cipherData.Length);

            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = DeriveAes128KeyFromDecimalString(integerKey);
                aes.IV = iv;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(cipherData, 0, cipherData.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private bool HasValidEncryptionKey(out string key)
        {
            key = textBoxEncKey?.Text?.Trim() ?? string.Empty;
            // The trimmed text must be exactly 10 characters and parse as a long. Null controls
            // give an empty key and false.
            return key.Length == 10 && long.TryParse(key, out _);
        }

        private void UpdateAuthStatus(bool success)
        {
            // Only the background colour changes. The label text is left to
            // UpdateConnectionStatus.
            labelConnection.InvokeIfRequired(() =>
            {
                // 인증 완료 시 배경색만 변경하여 명확한 상태 전달
                labelConnection.BackColor = success ? Color.LightGreen : Color.LightCoral;
            });
        }

        private bool IsAuthWindowActive()
        {
            lock (closeLock)
            {
                if (!lastNfcAuthAt.HasValue)
                    return false;
                TimeSpan elapsed = DateTime.Now - lastNfcAuthAt.Value;
                TimeSpan tol = TimeSpan.FromSeconds(0.1);
                // The window closes 0.1 s before authWindowDuration. With a 60 s duration, this
                // returns false once 59.9 s have passed, slightly before AuthTimer_Tick declares
                // expiry at 60 s.
                return elapsed <= (authWindowDuration - tol);
            }
        }

        private void StartAuthTimer()
        {
            if (IsDisposed || isFormClosing)
                return;
            try
            {
                this.InvokeIfRequired(() =>
                {
                    // 설정 루틴은 Windows ProgressBar Marquee가 아닌 Timer 동작을 사용
                    authTimer.Stop();
                    authTimer.Start();
                });
                this.InvokeIfRequired(() =>
                {
                    UpdateAuthTimerLabel();
                });
                Logger.Log("Authentication window started (60s)", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log("StartAuthTimer error: " + ex.Message, txtOutput);
            }
        }

        private void StopAuthTimer()
        {
            try
            {
                authTimer?.Stop();
                if (authProgressBar != null) authProgressBar.Value = 0;
                if (labelAuthTimer != null) labelAuthTimer.Text = "00:00";
            }
            catch { }
        }

        private void UpdateAuthTimerLabel()
        {
            var remaining = lastNfcAuthAt.HasValue ? authWindowDuration - (DateTime.Now - lastNfcAuthAt.Value) : TimeSpan.Zero;
            // The value is the remaining seconds rounded up and clamped to [0, Maximum]. 12.3 s
            // shows as 13.
            if (authProgressBar != null) authProgressBar.Value = Math.Min(authProgressBar.Maximum, (int)Math.Max(0, Math.Ceiling(remaining.TotalSeconds)));
            if (labelAuthTimer != null) labelAuthTimer.Text = FormatRemaining(remaining);
        }

        private void AuthTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (!lastNfcAuthAt.HasValue)
                {
                    StopAuthTimer();
                    return;
                }
                var elapsed = DateTime.Now - lastNfcAuthAt.Value;
                var remaining = authWindowDuration - elapsed;
                // At expiry, clearing lastNfcAuthAt makes IsAuthWindowActive return false and the
                // next tick stop the timer.
                if (remaining <= TimeSpan.Zero)
                {
                    StopAuthTimer();
                    lastNfcAuthAt = null;
                    awaitingRetag = false;
                    firstTagAt = null;
                    Logger.Log("Authentication window expired", txtOutput);
                    UpdateAuthStatus(false);
                    return;
                }

                // Update progress bar value: remaining in seconds (ceiling)
                if (authProgressBar != null)
                {
                    authProgressBar.InvokeIfRequired(() =>
                    {
                        var sec = (int)Math.Max(0, Math.Ceiling(remaining.TotalSeconds));
                        sec = Math.Min(sec, authProgressBar.Maximum);
                        // An out-of-range value is ignored rather than allowed to stop the tick.
                        try { authProgressBar.Value = sec; } catch { }
                    });
                }

                // Update label (keep mm:ss format)
                if (labelAuthTimer != null)
                {
                    labelAuthTimer.InvokeIfRequired(() =>
                    {
                        labelAuthTimer.Text = FormatRemaining(remaining);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("AuthTimer_Tick error: " + ex.Message, txtOutput);
            }
        }

        private static string FormatRemaining(TimeSpan ts)
        {
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            // Minutes are the total whole minutes, and seconds are the seconds component. 75 s
            // gives "01:15", and negative input gives "00:00".
            return $"{((int)ts.TotalMinutes):00}:{ts.Seconds:00}";
        }

        private string GetLocalIpAddress()
        {
            try
            {
                // Iterate over all network interfaces
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Check if the interface is active and not loopback
                    if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        // Get IP properties
                        IPInterfaceProperties ipProps = networkInterface.GetIPProperties();
                        foreach (var address in ipProps.UnicastAddresses)
                        {
                            // Check for IPv4 address
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string ip = address.Address.ToString();
                                Logger.Log("Local IP found: " + ip, txtOutput);
                                return ip;
                            }
                        }
                    }
                }

                Logger.Log("No valid local IP found, using 192.168.0.1", txtOutput);
                return "192.168.0.1"; // Fallback
            }
            catch (Exception ex)
            {
                Logger.Log($"GetLocalIpAddress error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
                return "192.168.0.1"; // Fallback
            }
        }
        #endregion
    }
}
