/*
 * Talks to a local service over a named pipe on the same machine. Each call opens a new
 * connection, writes one GuiRequest as a single JSON line and reads one JSON line back. SendAsync
 * does the transport and turns every failure into null. The helper methods each choose a command
 * and a connect timeout, call SendAsync, and turn the reply into a bool or a response object,
 * returning false or null when there is no reply or the JSON is bad. NotifyOtpVerifiedAsync makes
 * two round trips: it first reads the auth state to get the completion token, then sends that
 * token back.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordaLor
{
    public static class ServiceIpcClient
    {
        /// <summary>
        /// The server must listen under exactly this name for ConnectAsync to succeed.
        /// </summary>
        private const string GuiPipeName = "NordaLorGuiPipe";
        /// <summary>
        /// Used when a helper passes no timeout. It limits only the connect step, not the wait for
        /// a reply.
        /// </summary>
        private const int DefaultTimeoutMs = 2000;

        // Protocol
        public class GuiRequest
        {
            public string Command { get; set; }
            public string Otp { get; set; }
            public string Token { get; set; }
            public string CompletionToken { get; set; }
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            /// <summary>
            /// Taken from the local clock when the request object is created, not when it is sent.
            /// </summary>
            public DateTime Timestamp { get; set; } = DateTime.Now;
        }

        public class AuthStateResponse
        {
            public string Status { get; set; }
            public string Message { get; set; }
            public string Username { get; set; }
            public string Domain { get; set; }
            public DateTime? EventTime { get; set; }
            public bool OtpVerified { get; set; }
            public bool RequestOTP { get; set; }
            /// <summary>
            /// NotifyOtpVerifiedAsync reads this token and sends it back unchanged in its
            /// OtpVerified request.
            /// </summary>
            public string CompletionToken { get; set; }
        }

        // ===== Service status / elevation ticket protocol =====

        public class ServiceStatusResponse
        {
            public string Status { get; set; }
            public string Message { get; set; }
            public bool WifiConnected { get; set; }
            public bool RequireEspTcpPortForDeviceProof { get; set; }
            public int EspDeviceAuthTcpPort { get; set; }
            public bool EspDeviceAuthTcpListenerEnabled { get; set; }
            public DateTime? LastDeviceProofUtc { get; set; }
            public bool ElevationTicketRequireRecentDeviceProof { get; set; }
            public int ElevationTicketTtlSeconds { get; set; }
            public int ElevationTicketDeviceProofMaxAgeMinutes { get; set; }
        }

        public class ElevationTicketResponse
        {
            public string Status { get; set; }
            public string Message { get; set; }
            public string TicketId { get; set; }
            public DateTime? ExpiresUtc { get; set; }
        }

        // Low-level send
        public static async Task<string> SendAsync(GuiRequest request, int timeoutMs = DefaultTimeoutMs)
        {
            try
            {
                // The server name "." means the local machine.
                using (var client = new NamedPipeClientStream(
                    ".",
                    GuiPipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    // If the pipe is not available within timeoutMs, ConnectAsync throws a
                    // TimeoutException, and the catch below turns that into null.
                    await client.ConnectAsync(timeoutMs).ConfigureAwait(false);

                    if (!client.IsConnected)
                        return null;

                    // Writing with no byte-order mark means the first bytes on the pipe are the
                    // JSON itself. AutoFlush sends the line at once; without it the request would
                    // stay in the buffer while ReadLineAsync waits, and that read has no timeout.
                    using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                    // leaveOpen stops the reader from closing the pipe. The writer, declared
                    // without that option, closes the stream when it is disposed at the end of the
                    // block.
                    using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);

                    string json = JsonSerializer.Serialize(request);
                    await writer.WriteLineAsync(json).ConfigureAwait(false);

                    // Only the first line is read, so the reply must be JSON on a single line. The
                    // result is null if the server closes the pipe without writing.
                    return await reader.ReadLineAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                // Every exception, whether timeout, broken pipe or serialization error, gives
                // null, so callers treat "no service" and "failed call" the same way.
                return null;
            }
        }

        // ===== High-level helpers =====
        public static async Task<bool> PingServiceAsync()
        {
            // A one-second connect limit keeps this availability check short.
            string response = await SendAsync(new GuiRequest { Command = "Ping" }, timeoutMs: 1000);
            if (string.IsNullOrWhiteSpace(response)) return false;

            try
            {
                // Default options match property names case-sensitively, so the reply must spell
                // "Status" exactly like this. GetAuthState and OtpVerified replies are parsed
                // case-insensitively instead.
                var obj = JsonSerializer.Deserialize<AuthStateResponse>(response);
                return obj?.Status == "ok";
            }
            catch { return false; }
        }

        public static async Task<AuthStateResponse> GetAuthStateAsync()
        {
            var response = await SendAsync(new GuiRequest { Command = "GetAuthState" });
            if (string.IsNullOrWhiteSpace(response)) return null;
            try { return JsonSerializer.Deserialize<AuthStateResponse>(response, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { return null; }
        }

        public static async Task<bool> NotifyOtpVerifiedAsync()
        {
            var state = await GetAuthStateAsync();
            // Only a "pending" state with a non-empty completion token can be confirmed. Any other
            // status returns false without a second round trip.
            if (state == null || state.Status != "pending" || string.IsNullOrEmpty(state.CompletionToken)) return false;

            var response = await SendAsync(new GuiRequest
            {
                Command = "OtpVerified",
                CompletionToken = state.CompletionToken
            });

            if (string.IsNullOrWhiteSpace(response)) return false;
            try
            {
                var obj = JsonSerializer.Deserialize<AuthStateResponse>(response, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return obj?.Status == "ok";
            }
            catch { return false; }
        }

        public static async Task<bool> CancelAuthAsync()
        {
            var response = await SendAsync(new GuiRequest { Command = "CancelAuth" });
            if (string.IsNullOrWhiteSpace(response)) return false;
            try { var obj = JsonSerializer.Deserialize<AuthStateResponse>(response); return obj?.Status == "ok"; }
            catch { return false; }
        }

        // Backwards-compatible helpers used elsewhere
        public static Task<bool> NotifyAuthSuccessAsync(string userId, string publicKey, string hash, string otp, string password = null)
        {
            // Legacy: treat as OTP verified only (service must already be in pending state)
            return NotifyOtpVerifiedAsync();
        }

        public static async Task<ServiceStatusResponse> GetServiceStatusAsync()
        {
            // This command gets an 8000 ms connect limit, the longest of any helper here.
            var response = await SendAsync(new GuiRequest { Command = "GetServiceStatus" }, timeoutMs: 8000);
            if (string.IsNullOrWhiteSpace(response))
                return null;

            try
            {
                return JsonSerializer.Deserialize<ServiceStatusResponse>(response);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Asks the service for an elevation ticket for the given target.</summary>
        public static async Task<ElevationTicketResponse> RequestElevationTicketAsync(string targetPath, string arguments = null)
        {
            var response = await SendAsync(new GuiRequest
            {
                Command = "RequestElevationTicket",
                TargetPath = targetPath,
                Arguments = arguments ?? ""
            }, timeoutMs: 5000);

            if (string.IsNullOrWhiteSpace(response))
                return null;

            try
            {
                return JsonSerializer.Deserialize<ElevationTicketResponse>(response);
            }
            catch
            {
                return null;
            }
        }
    }
}
