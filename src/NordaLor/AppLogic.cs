/*
 * Provides the main form's background logic. A receive loop reads newline-delimited JSON responses
 * from a TCP stream, decrypts selected fields when a key is available, and dispatches them by
 * content: SPAKE2 session data, server keys, OTP values, verification results and heartbeats.
 * Every step is written through a logger that masks OTP-, hash- and base64-like text before
 * appending it to an optional TextBox and a fixed log file. The form also runs netsh to start a
 * hosted Wi-Fi network, and reads and writes the Windows Update NoAutoUpdate policy value. Shared
 * connection and SPAKE2 state is read and written under closeLock.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json.Serialization;

namespace NordaLor
{
    /// <summary>
    /// Static class to provide extension methods for controls to simplify thread-safe UI updates.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// An extension method to execute an action on the control's UI thread if invoke is required.
        /// </summary>
        /// <param name="control">The Control instance.</param>
        /// <param name="action">The action to execute on the UI thread.</param>
        public static void InvokeIfRequired(this Control control, Action action)
        {
            // Prevent invoke if the handle was not created or the control was disposed
            if (control == null || control.IsDisposed || !control.IsHandleCreated)
            {
                // A null, disposed or handle-less control cannot marshal a call, so the action is
                // dropped. The log passes a null output, which makes Logger.Log write only to the
                // file and not re-enter this method through the UI path.
                Logger.Log($"InvokeIfRequired skipped: control={control?.Name}, IsDisposed={control?.IsDisposed}, IsHandleCreated={control?.IsHandleCreated}", null);
                return;
            }

            // InvokeRequired is true when the caller is not on the thread that created the
            // control's handle. In that case the action has to be marshalled to that thread.
            if (control.InvokeRequired)
            {
                try
                {
                    // Control.Invoke blocks until the UI thread has run the action. Exceptions
                    // thrown by the action are rethrown here and caught below, so the caller never
                    // sees them.
                    control.Invoke(action);
                    Logger.Log($"InvokeIfRequired: Successfully invoked action for {control.Name}", null);
                }
                catch (Exception ex)
                {
                    Logger.Log($"InvokeIfRequired error for {control.Name}: {ex.Message} | StackTrace: {ex.StackTrace}", null);
                }
            }
            else
            {
                try
                {
                    // The caller is already on the UI thread, so the action runs inline. Its
                    // exceptions are logged and swallowed the same way as on the marshalled path.
                    action();
                    Logger.Log($"InvokeIfRequired: Directly executed action for {control.Name}", null);
                }
                catch (Exception ex)
                {
                    Logger.Log($"InvokeIfRequired direct execution error for {control.Name}: {ex.Message} | StackTrace: {ex.StackTrace}", null);
                }
            }
        }
    }

    /// <summary>
    /// Static class to centralize logging, write logs safely to the UI and log files.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Masks a 10-digit numeric OTP.
        /// </summary>
        public static string MaskOtp(string otp)
        {
            // A null input returns an empty string, while an empty input is returned unchanged.
            if (string.IsNullOrEmpty(otp)) return otp ?? string.Empty;
            // Check if it's a 10-digit numeric string
            if (otp.Length == 10 && long.TryParse(otp, out _))
            {
                // Only strings of exactly ten characters that parse as a long are masked. For
                // example "0123456789" becomes "#", but "12345" and "01234567890" are returned as
                // they are.
                return "#";
            }
            return otp;
        }

        /// <summary>
        /// Masks hash values of 64 or more characters.
        /// </summary>
        public static string MaskHash(string hash)
        {
            // A null input returns an empty string. Only the length is checked, so any string of
            // 64 or more characters is masked, whether or not it is hex.
            if (string.IsNullOrEmpty(hash)) return hash ?? string.Empty;
            if (hash.Length >= 64) // SHA-256 hash is 64 hex characters
            {
                return "**Hash**";
            }
            return hash;
        }

        /// <summary>
        /// Masks encrypted data (base64) in log messages.
        /// </summary>
        public static string MaskEncrypted(string encrypted)
        {
            // The input must be longer than 20 characters and made only of base64 alphabet
            // characters. For example, a 24-character alphanumeric token becomes
            // "**EncryptedHash**", while a 20-character one or one containing '-' is kept.
            if (string.IsNullOrEmpty(encrypted)) return encrypted ?? string.Empty;
            // Base64 encrypted data is typically longer than 20 characters
            if (encrypted.Length > 20 && System.Text.RegularExpressions.Regex.IsMatch(encrypted, @"^[A-Za-z0-9+/=]+$"))
            {
                return "**EncryptedHash**";
            }
            return encrypted;
        }

        /// <summary>
        /// Masks all sensitive data (OTP, Hash, Encrypted) in a log message.
        /// </summary>
        public static string MaskSensitiveData(string message)
        {
            // A null or empty message is returned unchanged. The replacements below run in a fixed
            // order, so earlier replacements decide what later patterns can still match.
            if (string.IsNullOrEmpty(message)) return message;
            
            // Mask OTP: 10-digit numbers
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\b\d{10}\b", "#");
            
            // Mask Hash: 64+ character hex strings (SHA-256 hash)
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\b[0-9a-fA-F]{64,}\b", "**Hash**");
            
            // Mask Encrypted: base64-like strings of 20 or more chars
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\b[A-Za-z0-9+/=]{20,}\b", match =>
            {
                // The 20-or-more-character candidates here can be ordinary long words or
                // identifiers, so a second check narrows which ones get replaced.
                var value = match.Value;
                // Treat as base64 if the length is a multiple of 4 or it is padded
                if (value.Length % 4 == 0 || value.EndsWith("="))
                {
                    // A candidate is masked when its length is a multiple of four or it ends in
                    // '='. For example, a 24-character run is masked (24 % 4 == 0), while a
                    // 21-character run without padding is kept.
                    return "**EncryptedHash**";
                }
                return value;
            });
            
            // Specific patterns for Otp, Hash in JSON (case-insensitive)
            message = System.Text.RegularExpressions.Regex.Replace(message, 
                @"""Otp""\s*:\s*""([^""]+)""", @"""Otp"":""#""", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Like the Otp pattern above, this matches the key case-insensitively with any
            // spacing, but always writes the key back as "Hash" with no spaces around the colon.
            message = System.Text.RegularExpressions.Regex.Replace(message, 
                @"""Hash""\s*:\s*""([^""]+)""", @"""Hash"":""**Hash**""", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // Mask OTP pattern: (OTP=1234567890)
            message = System.Text.RegularExpressions.Regex.Replace(message,
                @"OTP=([0-9]{10})", @"OTP=#");
            
            // Mask Hash pattern: (Hash=abc123...)
            message = System.Text.RegularExpressions.Regex.Replace(message,
                @"Hash=([0-9a-fA-F]{64,})", @"Hash=**Hash**");
            
            // The caller receives the message with every applied replacement. When nothing
            // matched, the text is identical to the input.
            return message;
        }

        /// <summary>
        /// Logs messages to the UI's TextBox and the log file in a thread-safe manner.
        /// Automatically masks sensitive data (OTP, Hash) before logging.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="output">The TextBox control for UI display.</param>
        public static void Log(string message, TextBox output = null)
        {
            // Mask sensitive data before logging
            var maskedMessage = MaskSensitiveData(message);
            // The timestamp uses local time to the second. A null message comes through masking as
            // null and interpolates as empty text, leaving only the timestamp prefix.
            string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {maskedMessage}";

            // The UI append is attempted only for a live TextBox. When output is omitted or null,
            // the message goes to the file alone.
            if (output?.IsHandleCreated == true && !output.IsDisposed)
            {
                // When called off the UI thread, this waits until the UI thread has appended the
                // line, so callers are briefly tied to UI responsiveness.
                output.InvokeIfRequired(() => output.AppendText(logMessage + Environment.NewLine));
            }

            // One static lock serializes file appends, so lines from the receive loop and from UI
            // handlers are never interleaved within a single write.
            lock (logLock)
            {
                try
                {
                    // The log path is fixed, and the directory is created on first use.
                    string logFilePath = @"C:\Dravonix\Logs\NordaLorLog.txt";
                    string directory = System.IO.Path.GetDirectoryName(logFilePath);

                    // The existence check and creation happen inside the lock, so two threads
                    // cannot race to create the folder.
                    if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                    {
                        System.IO.Directory.CreateDirectory(directory);
                    }

                    // Failures here, such as missing write permission, are caught below and
                    // reported only to the console. Logging therefore never throws to its callers.
                    System.IO.File.AppendAllText(logFilePath, logMessage + "\r\n");
                }
                catch (Exception ex)
                {
                    // Ignore file logging exceptions but display them in the console.
                    Console.WriteLine($"Log file write error: {ex.Message} | StackTrace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Used only by Log. It is static and readonly, so every thread in the process shares the
        /// same lock object.
        /// </summary>
        private static readonly object logLock = new object();
    }

    /// <summary>
    /// Main Form class integrating the entire application logic.
    /// </summary>
    public partial class Form1 : Form
    {

        #region Inner Classes (DTOs)

        /// <summary>
        /// DTO class for receiving control requests from the client.
        /// </summary>
        public class ClientRequest
        {
            /// <summary>
            /// These are plain settable properties for the request sent to the server.
            /// System.Text.Json maps them by property name.
            /// </summary>
            public string Command { get; set; }
            public string UserId { get; set; }
            public string ClientType { get; set; }
            public string LocalIp { get; set; }
            public int Port { get; set; }
            public string PublicIp { get; set; }
            public string Otp { get; set; }
            public string PublicKey { get; set; }
            public string Hash { get; set; }
            public string SharedKey { get; set; }
            public string SessionId { get; set; }
            public string PublicValue { get; set; }
            public string PeerPublicValue { get; set; }
        }

        /// <summary>
        /// DTO class for sending server responses to the client.
        /// </summary>
        public class ServerResponse
        {
            /// <summary>
            /// Responses are deserialized into this type with default name matching, which is
            /// case-sensitive, so the server's JSON keys must match these property names exactly.
            /// Any field the server omits stays null.
            /// </summary>
            public string Status { get; set; }
            public string Command { get; set; }
            public string Otp { get; set; }
            public string Message { get; set; }
            public string ClientType { get; set; }
            public string PublicKey { get; set; }
            public string Hash { get; set; }
            public string SessionId { get; set; }
        }

        #endregion // Inner Classes (DTOs)

        // Restart the authentication timeout timer.
        private void RestartAuthTimer()
        {
            // The null-conditional calls make this do nothing when no timer exists. Stopping and
            // then starting the timer restarts the timeout from its full interval.
            authTimer?.Stop();
            authTimer?.Start();
        }

        /// <summary>
        /// Main loop to receive and process server data. Validates and logs server responses.
        /// </summary>
        private async Task ReceiveServerOtp()
        {
            // The loop runs until the connection flag drops, cancellation is requested, the form
            // starts closing, a read fails or the peer closes the stream. On every exit the
            // finally block disconnects.
            Logger.Log("Starting server data receive loop", txtOutput);
            var pendingData = new StringBuilder();
            // pendingData holds text that has no terminating newline yet. The decoder carries
            // incomplete UTF-8 byte sequences between reads. For example, when a three-byte
            // character arrives as two bytes and then one, the first read yields no character for
            // it and the next read completes it.
            var utf8Decoder = Encoding.UTF8.GetDecoder(); // keeps a character split across two reads
            try
            {
                // Both conditions are checked again at the top of each pass, after the previous
                // read and its dispatch have finished.
                while (isTcpConnected && !cancellationTokenSource.Token.IsCancellationRequested)
                {
                    lock (closeLock)
                    {
                        // The stream and closing state are checked under closeLock so this pass
                        // does not start a read during a concurrent close.
                        if (!isTcpConnected || tcpStream == null || isFormClosing)
                        {
                            Logger.Log($"ReceiveServerOtp skipped: isTcpConnected={isTcpConnected}, tcpStream={tcpStream == null}, isFormClosing={isFormClosing}", txtOutput);
                            break;
                        }
                    }

                    Logger.Log($"Waiting for server data...", txtOutput);
                    // A new 8192-byte buffer is allocated on each pass, and one read returns at
                    // most that many bytes.
                    byte[] buffer = new byte[8192];

                    int receivedBytes;
                    try
                    {
                        // Cancelling the token makes ReadAsync throw OperationCanceledException.
                        // The inner catch for Exception handles it by breaking out, so the outer
                        // cancellation handler is normally not reached from here.
                        receivedBytes = await tcpStream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);
                        Logger.Log($"Read attempt completed: {receivedBytes} bytes", txtOutput);
                    }
                    catch (System.IO.IOException ioEx)
                    {
                        Logger.Log($"Receive IO error: {ioEx.Message}", txtOutput);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        Logger.Log("Stream disposed during read", txtOutput);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Receive unexpected error: {ex.Message}", txtOutput);
                        break;
                    }

                    // A zero-byte read means the peer closed the connection. Breaking out leads to
                    // DisconnectFromServer in the finally block.
                    if (receivedBytes <= 0)
                    {
                        Logger.Log("Server connection lost", txtOutput);
                        break;
                    }

                    // The char array is sized for the worst case of these bytes. GetChars returns
                    // how many characters were actually produced, and only that many become the
                    // string.
                    char[] receivedChars = new char[Encoding.UTF8.GetMaxCharCount(receivedBytes)];
                    string receivedData = new string(receivedChars, 0, utf8Decoder.GetChars(buffer, 0, receivedBytes, receivedChars, 0));
                    pendingData.Append(receivedData);
                    Logger.Log($"Received {receivedBytes} bytes: {receivedData}", txtOutput);

                    // Process complete (newline-terminated) JSON responses that might be concatenated
                    string remainingData = pendingData.ToString();
                    int jsonEndIndex;
                    // Each newline ends one response. For example, pending text {"A":1}\n{"B"
                    // yields {"A":1} for processing and keeps {"B" until a later read completes
                    // it.
                    while ((jsonEndIndex = remainingData.IndexOf('\n')) >= 0)
                    {
                        // Trimming removes a trailing '\r', so CRLF-terminated lines parse the
                        // same as LF-terminated ones.
                        string jsonString = remainingData.Substring(0, jsonEndIndex).Trim();
                        remainingData = remainingData.Substring(jsonEndIndex + 1);

                        // Blank lines, such as an extra newline between responses, are skipped
                        // without touching any state.
                        if (string.IsNullOrEmpty(jsonString))
                        {
                            Logger.Log("Empty JSON response received", txtOutput);
                            continue;
                        }

                        ServerResponse response;
                        try
                        {
                            Logger.Log($"Attempting to deserialize: {jsonString}", txtOutput);
                            // A new options object is created for every line. It holds only a
                            // serialization-time setting.
                            var options = new System.Text.Json.JsonSerializerOptions
                            {
                                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                            };
                            // Malformed or non-object JSON throws JsonException and is skipped
                            // below. The literal null returns null and is skipped further down.
                            // Neither case stops the loop.
                            response = System.Text.Json.JsonSerializer.Deserialize<ServerResponse>(jsonString, options);
                            Logger.Log($"Deserialization successful", txtOutput);
                        }
                        catch (System.Text.Json.JsonException jsonEx)
                        {
                            Logger.Log($"Invalid JSON response: {jsonString} | Error: {jsonEx.Message}", txtOutput);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"Deserialization unexpected error: {ex.Message}", txtOutput);
                            continue;
                        }

                        // A response of null is skipped here so that no branch below dereferences
                        // it.
                        if (response == null)
                        {
                            Logger.Log($"Null response deserialized: {jsonString}", txtOutput);
                            continue;
                        }

                        Logger.Log($"Received response: Status={response.Status}, Command={response.Command}, Otp={response.Otp}, ClientType={response.ClientType}, PublicKey={!string.IsNullOrEmpty(response.PublicKey)}, Hash={!string.IsNullOrEmpty(response.Hash)}", txtOutput);

                        // Decrypt OTP/PublicKey/Hash when a valid encryption key is available
                        try
                        {
                            // Otp, PublicKey and Hash are each decrypted separately, and only when
                            // HasValidEncryptionKey supplies a key. Without a key, the values are
                            // used exactly as received.
                            if (HasValidEncryptionKey(out string encryptionKey))
                            {
                                if (!string.IsNullOrEmpty(response.Otp))
                                {
                                    try
                                    {
                                        response.Otp = DecryptAesCbcPkcs7FromBase64(response.Otp, encryptionKey);
                                        Logger.Log("Decrypted OTP received.", txtOutput);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Setting the field to null on a failed decryption makes
                                        // the branches below treat it as absent, instead of acting
                                        // on ciphertext. An Otp that fails here can send the
                                        // response into the Verify branch.
                                        response.Otp = null;
                                        Logger.Log($"OTP decryption failed: {ex.Message}", txtOutput);
                                    }
                                }
                                if (!string.IsNullOrEmpty(response.PublicKey))
                                {
                                    try
                                    {
                                        response.PublicKey = DecryptAesCbcPkcs7FromBase64(response.PublicKey, encryptionKey);
                                        Logger.Log("Decrypted PublicKey received.", txtOutput);
                                    }
                                    catch (Exception ex)
                                    {
                                        response.PublicKey = null;
                                        Logger.Log($"PublicKey decryption failed: {ex.Message}", txtOutput);
                                    }
                                }
                                if (!string.IsNullOrEmpty(response.Hash))
                                {
                                    try
                                    {
                                        response.Hash = DecryptAesCbcPkcs7FromBase64(response.Hash, encryptionKey);
                                        Logger.Log("Decrypted Hash received.", txtOutput);
                                    }
                                    catch (Exception ex)
                                    {
                                        response.Hash = null;
                                        Logger.Log($"Hash decryption failed: {ex.Message}", txtOutput);
                                    }
                                }
                            }
                        }
                        catch { }

                        // Every branch that handles part of the response sets this flag. If no
                        // branch does, the raw line is logged as unexpected.
                        bool messageProcessed = false;

                        // SessionId 수신 처리 (SPAKE2 모드)
                        if (!string.IsNullOrEmpty(response.SessionId))
                        {
                            lock (closeLock)
                            {
                                // The session id is stored under closeLock, so other code that
                                // reads it under the same lock sees a complete value.
                                currentSpake2SessionId = response.SessionId;
                            }
                            Logger.Log($"SPAKE2 SessionId received: {response.SessionId}", txtOutput);
                            messageProcessed = true;
                        }

                        // SPAKE2 서버 공개값 처리 (신규 모드)
                        if (!string.IsNullOrEmpty(response.PublicKey) && !string.IsNullOrEmpty(response.SessionId))
                        {
                            // SPAKE2 모드: PublicKey는 서버 공개값
                            lock (closeLock)
                            {
                                // A PublicKey counts as the server's SPAKE2 public value only when
                                // a SessionId arrives in the same response. Without a SessionId,
                                // it takes the legacy path and is passed to StoreServerPublicKey.
                                serverSpake2PublicValue = response.PublicKey;
                            }
                            Logger.Log($"SPAKE2 server public value received (len={response.PublicKey.Length}): {response.PublicKey}", txtOutput);
                            messageProcessed = true;
                        }
                        else if (!string.IsNullOrEmpty(response.PublicKey))
                        {
                            // Legacy 모드: PublicKey received from server
                            StoreServerPublicKey(response.PublicKey);
                            Logger.Log($"PublicKey received (len={response.PublicKey.Length}): {response.PublicKey} (Legacy mode)", txtOutput);
                            messageProcessed = true;
                        }

                        // Handle Hash received from server
                        if (!string.IsNullOrEmpty(response.Hash))
                        {
                            // A Hash goes to the same StoreServerPublicKey call as a legacy
                            // PublicKey. When both are present, both calls are made, PublicKey
                            // first.
                            StoreServerPublicKey(response.Hash);
                            Logger.Log($"Hash received from server (len={response.Hash.Length}): {response.Hash} (Legacy mode)", txtOutput);
                            messageProcessed = true;
                        }

                        // Handle OTP received
                        if (!string.IsNullOrEmpty(response.Otp))
                        {
                            string otpValue = response.Otp;
                            // The OTP must be exactly ten characters that parse as a long. Any
                            // other value is logged and dropped, and messageProcessed stays false.
                            if (otpValue.Length == 10 && long.TryParse(otpValue, out _))
                            {
                                lock (closeLock)
                                {
                                    // If cancellation or form closing has started, the OTP is
                                    // ignored and messageProcessed stays false, so the line is
                                    // also logged as unexpected.
                                    if (!cancellationTokenSource.Token.IsCancellationRequested && !isFormClosing)
                                    {
                                        // Update OTP only if it's the result of a new Generate
                                        if (response.Command == "Generate" || response.ClientType != "DravonixApp")
                                        {
                                            // HandleOtpReceived is called only when the Command is
                                            // "Generate" or the ClientType differs from one
                                            // specific client value. Other responses from that
                                            // client are logged as duplicates and not applied.
                                            Logger.Log($"Processing OTP: (Command: {response.Command}, ClientType: {response.ClientType})", txtOutput);
                                            HandleOtpReceived(otpValue);
                                        }
                                        else
                                        {
                                            Logger.Log($"Skipping duplicate OTP: ", txtOutput);
                                        }
                                        // The flag is set whether the OTP was applied or skipped
                                        // as a duplicate, because both outcomes count as handled.
                                        messageProcessed = true;
                                    }
                                }
                            }
                            else
                            {
                                Logger.Log($"Invalid OTP format: (Length: {otpValue.Length}, Expected: 10)", txtOutput);
                            }
                        }
                        else if (response.Command == "Verify")
                        {
                            // Handle OTP verification response
                            if (response.Status == "Success")
                            {
                                // Pass state guards before accepting server Success
                                bool allowAccept = true;
                                // A server Success is accepted only if three local checks pass.
                                // This first one needs the authentication window to still be open.
                                if (!IsAuthWindowActive()) allowAccept = false;
                                // If an OTP was recorded as sent for verification, it must equal
                                // the most recently received OTP. A mismatch means the success
                                // refers to an older code.
                                if (!string.IsNullOrEmpty(lastVerifySentOtp) && !string.Equals(lastVerifySentOtp, lastOtpValue)) allowAccept = false;
                                // When both timestamps exist, an OTP received before the latest
                                // NFC key event is stale, so the success is rejected.
                                if (lastNfcKeyAt.HasValue && lastOtpReceivedAt.HasValue && lastOtpReceivedAt < lastNfcKeyAt) allowAccept = false;

                                if (allowAccept)
                                {
                                    // While a second NFC tag is awaited, the status is set to
                                    // failed. The continue jumps to the next line, which also
                                    // skips the unexpected-response log.
                                    if (awaitingRetag)
                                    {
                                        Logger.Log("Server success ignored: awaiting second NFC tag.", txtOutput);
                                        UpdateAuthStatus(false);
                                        continue;
                                    }
                                    Logger.Log($"OTP verification successful on server: {response.Message}", txtOutput);
                                    // The IPC notification is started without awaiting, so the
                                    // loop keeps reading while it runs. Its result and any fault
                                    // are not observed here.
                                    _ = ServiceIpcClient.NotifyOtpVerifiedAsync();

                                    if (showAuthToasts)
                                    {
                                        try
                                        {
                                            _ = dravonixLoginTask?.NotifyAuthResultAsync(true, "OTP verified on server");
                                        }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    Logger.Log("Server reported success but local guards rejected it (likely expired/reused OTP).", txtOutput);
                                    UpdateAuthStatus(false);
                                }
                            }
                            else
                            {
                                Logger.Log($"OTP verification failed: {response.Message}", txtOutput);
                                if (showAuthToasts)
                                {
                                    try
                                    {
                                        _ = dravonixLoginTask?.NotifyAuthResultAsync(false, response.Message ?? "Invalid OTP");
                                    }
                                    catch { }
                                }
                            }
                            messageProcessed = true;
                        }
                        else if (response.Command == "VerifySPAKE2")
                        {
                            // Handle SPAKE2 verification response
                            if (response.Status == "Success")
                            {
                                Logger.Log($"SPAKE2 verification successful on server: {response.Message}", txtOutput);
                                // Unlike the Verify branch, SPAKE2 success sets the local auth
                                // status directly, before any external notification.
                                UpdateAuthStatus(true);

                                // Notify BravaTro via IPC that authentication succeeded
                                try
                                {
                                    // This notification is awaited, so the next response is not
                                    // read until it returns. A false result or an exception is
                                    // logged, and the remaining signals still run.
                                    bool serviceNotified = await ServiceIpcClient.NotifyOtpVerifiedAsync();
                                    if (serviceNotified)
                                    {
                                        Logger.Log("✓ OTP verification notified to BravaTro (SPAKE2)", txtOutput);
                                    }
                                    else
                                    {
                                        Logger.Log("⚠ Failed to notify BravaTro (service may not be running)", txtOutput);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"Service notification error (non-fatal): {ex.Message}", txtOutput);
                                    // Continue even if service notification fails
                                }
                                
                                // Also signal the Credential Provider directly
                                try
                                {
                                    // The credential provider is signalled after the service
                                    // notification, whatever that notification returned. A failure
                                    // here is logged and does not stop the toast.
                                    Signal2FACompleteToCredentialProvider();
                                    Logger.Log("✓ 2FA completion signaled to Credential Provider (SPAKE2)", txtOutput);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"2FA completion signal error (non-fatal): {ex.Message}", txtOutput);
                                }

                                if (showAuthToasts)
                                {
                                    try
                                    {
                                        _ = dravonixLoginTask?.NotifyAuthResultAsync(true, "SPAKE2 verified on server");
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                Logger.Log($"SPAKE2 verification failed: {response.Message}", txtOutput);
                                UpdateAuthStatus(false);
                                if (showAuthToasts)
                                {
                                    try
                                    {
                                        _ = dravonixLoginTask?.NotifyAuthResultAsync(false, response.Message ?? "SPAKE2 verification failed");
                                    }
                                    catch { }
                                }
                            }
                            messageProcessed = true;
                        }
                        else if (response.Command == "Heartbeat")
                        {
                            // Accept heartbeat response
                            Logger.Log("Heartbeat response received (Alive)", txtOutput);
                            // Heartbeat replies change no state. Marking them handled keeps them
                            // out of the unexpected-response log.
                            messageProcessed = true;
                        }

                        // Reached for responses that no branch handled, including ones whose
                        // fields were all empty or nulled by failed decryption.
                        if (!messageProcessed)
                        {
                            Logger.Log($"Unexpected response: {jsonString}", txtOutput);
                        }
                    }

                    // Keep any incomplete response for the next read
                    pendingData.Clear();
                    // Only the text after the last newline is carried forward. If every line was
                    // complete, the buffer ends up empty.
                    pendingData.Append(remainingData);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Log("Receive operation cancelled", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"ReceiveServerOtp error: {ex.Message}", txtOutput);
            }
            finally
            {
                Logger.Log("Exiting ReceiveServerOtp", txtOutput);
                // DisconnectFromServer runs on every exit path: a break, cancellation, or an
                // unexpected error.
                DisconnectFromServer();
            }
        }

        private async Task<(bool Success, string Output)> RunNetshCommand(string arguments)
        {
            try
            {
                using Process process = new Process();
                // netsh runs without a window, and both its output streams are captured so they
                // can be logged and returned.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                };

                process.Start();
                // Standard output is read to the end first, then standard error, and only after
                // that does the method wait for the process to exit.
                string output = await process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                // Success is based only on the exit code. The returned output joins stdout and
                // stderr with no separator between them.
                bool success = process.ExitCode == 0;
                string fullOutput = output + error;

                if (!success)
                {
                    Logger.Log($"netsh 명령 실행 실패: netsh {arguments}\n출력: {fullOutput}", txtOutput);
                }
                else
                {
                    Logger.Log($"netsh 명령 실행 성공: netsh {arguments}", txtOutput);
                }

                return (success, fullOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"netsh 명령 실행 오류: {ex.Message}", txtOutput);
                // If the process cannot start or a read fails, the method returns false with the
                // exception message as its output, so callers treat this like a failed command.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE. It is used both to read and to write the
        /// NoAutoUpdate value.
        /// </summary>
        private const string WindowsUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

        private async Task CheckAndUpdateWindowsUpdateStatusAsync()
        {
            try
            {
                bool enabled = await Task.Run(() =>
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WindowsUpdatePolicyKey))
                    {
                        // Updates count as enabled unless NoAutoUpdate is stored as an integer
                        // equal to 1. A missing key, a missing value or a value of a different
                        // type all read as enabled.
                        return !(key?.GetValue("NoAutoUpdate") is int noAutoUpdate && noAutoUpdate == 1);
                    }
                });

                // The flag stops the CheckedChanged handlers from logging a user selection while
                // the radio buttons are set in code. When awaited from a UI event, this code
                // continues on the UI thread.
                isUpdatingWindowsUpdateStatus = true;
                radioButtonUpdateOn.Checked = enabled;
                radioButtonUpdateOff.Checked = !enabled;
                Logger.Log($"Windows Update 상태: {(enabled ? "사용" : "미사용")}", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Windows Update 상태 확인 오류: {ex.Message}", txtOutput);
            }
            finally
            {
                // The flag is cleared in finally, so a failed read does not leave the change
                // handlers silenced.
                isUpdatingWindowsUpdateStatus = false;
            }
        }

        private void RadioButtonUpdateOn_CheckedChanged(object sender, EventArgs e)
        {
            // This only logs the selection. Nothing is written to the registry until the apply
            // button is clicked.
            if (!isUpdatingWindowsUpdateStatus && radioButtonUpdateOn.Checked)
                Logger.Log("Windows Update 사용 선택됨: '적용'을 누르면 반영됩니다.", txtOutput);
        }

        private void RadioButtonUpdateOff_CheckedChanged(object sender, EventArgs e)
        {
            if (!isUpdatingWindowsUpdateStatus && radioButtonUpdateOff.Checked)
                Logger.Log("Windows Update 미사용 선택됨: '적용'을 누르면 반영됩니다.", txtOutput);
        }

        private async void ButtonApplyUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // The On button alone decides the value that is written. When it is unchecked,
                // updates are turned off.
                bool enable = radioButtonUpdateOn.Checked;
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WindowsUpdatePolicyKey))
                {
                    // CreateSubKey opens the key or creates it if absent. The value is written as
                    // DWORD 0 to enable updates or 1 to disable them, and this needs write access
                    // to HKLM, otherwise the error is logged.
                    key.SetValue("NoAutoUpdate", enable ? 0 : 1, RegistryValueKind.DWord);
                }
                Logger.Log($"Windows Update {(enable ? "사용" : "미사용")} 적용됨", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Windows Update 적용 오류: {ex.Message}", txtOutput);
            }
            // The radio buttons are re-read from the registry even if the write failed, so the UI
            // shows the stored value rather than the user's selection.
            await CheckAndUpdateWindowsUpdateStatusAsync();
        }

        private async void ButtonActivateAP_Click(object sender, EventArgs e)
        {
            // The button stays disabled while netsh runs, which blocks a second click from
            // starting overlapping commands.
            buttonActivateAP.Enabled = false;
            // First the hosted network is allowed, and it is started only if that step succeeded.
            // When either step fails, its output is what gets logged.
            var (started, output) = await RunNetshCommand("wlan set hostednetwork mode=allow");
            if (started)
            {
                (started, output) = await RunNetshCommand("wlan start hostednetwork");
            }
            Logger.Log(started ? "AP(호스트된 네트워크) 활성화됨" : $"AP 활성화 실패: {output}", txtOutput);
            // RunNetshCommand catches its own exceptions, so this line is reached and the button
            // is always re-enabled.
            buttonActivateAP.Enabled = true;
        }
    }
}
