namespace RalteBex.Core
{
    /// <summary>
    /// IPC response to UI
    /// </summary>
    public class IpcResponse
    {
        /// <summary>
        /// Defaults to success, so only failures need to set Status.
        /// </summary>
        public string Status { get; set; } = "ok"; // "ok", "error"
        public string? Message { get; set; }
        public object? Data { get; set; }
    }
}
