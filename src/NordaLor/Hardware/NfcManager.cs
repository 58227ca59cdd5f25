/*
 * Wraps a PC/SC smart-card context and one reader for NFC tags. Initialize establishes the context
 * with retries, picks the first reader whose name matches a keyword list and creates the reader
 * object. StartCardDetection then attaches a monitor to that reader. On each insertion the code
 * connects, reads the card UID for the log, and runs up to three rounds of two read paths; the
 * decoded text goes to OnKeyReceived and, when it is a ten-character number, to OnOtpReceived.
 * IsConnected gates detection and is cleared by initialization or start failures, and progress and
 * errors go to OnOutput instead of being thrown.
 */
using System;
using System.Linq;
using PCSC;
using PCSC.Monitoring;
using PCSC.Utils;
using System.Text;

namespace NordaLor;

public class NfcManager : IDisposable
{
    /// <summary>
    /// Established in Initialize and used here only to construct reader; the monitor builds its own
    /// context from ContextFactory.
    /// </summary>
    private ISCardContext context;
    private ISCardReader reader;
    private SCardMonitor? monitor;
    private bool isDisposed;
    private readonly object lockObject = new object();
    /// <summary>
    /// Set true only at the end of a successful Initialize; cleared on any setup failure, on a
    /// failed StartCardDetection and by Dispose.
    /// </summary>
    private bool _isConnected;
    public bool IsConnected => _isConnected;
    /// <summary>
    /// Name of the single reader chosen in Initialize; StartCardDetection watches only this reader.
    /// </summary>
    private string readerName;
    /// <summary>
    /// Shared by the context retries in Initialize and the OTP read rounds in ReadOtpWithRetry.
    /// </summary>
    private const int MAX_RETRIES = 3;
    /// <summary>
    /// Delay before the second attempt; it doubles per attempt up to MAX_RETRY_DELAY, see
    /// GetRetryDelay.
    /// </summary>
    private const int INITIAL_RETRY_DELAY = 1000; // 1 second
    private const int MAX_RETRY_DELAY = 5000; // 5 seconds

    /// <summary>
    /// Progress and error text; failures in this class are reported here rather than thrown to the
    /// caller.
    /// </summary>
    public event Action<string> OnOutput;
    /// <summary>
    /// Raised only when the decoded tag text is exactly ten characters and parses as a long.
    /// </summary>
    public event Action<string> OnOtpReceived;
    /// <summary>
    /// Raised with every decoded tag text before the OTP format check, so it also carries values
    /// that fail that check.
    /// </summary>
    public event Action<string> OnKeyReceived;

    public void Initialize()
    {
        OnOutput?.Invoke($"Entering NfcManager.Initialize at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        try
        {
            // Establish context with retries
            for (int i = 1; i <= MAX_RETRIES; i++)
            {
                // Each attempt creates a fresh context; after the last failed attempt the
                // exception reaches the outer catch, which logs and leaves IsConnected false. With
                // MAX_RETRIES at 3 the waits are 1000 ms after attempt 1 and 2000 ms after attempt
                // 2.
                try
                {
                    context = new SCardContext();
                    context.Establish(SCardScope.User);
                    OnOutput?.Invoke($"NFC context established (Attempt {i})");
                    break;
                }
                catch (Exception ex)
                {
                    OnOutput?.Invoke($"Failed to establish NFC context (Attempt {i}): {ex.Message}");
                    if (i == MAX_RETRIES)
                        throw;
                    System.Threading.Thread.Sleep(GetRetryDelay(i));
                }
            }

            if (context == null)
            {
                OnOutput?.Invoke("Failed to establish NFC context after all retries");
                _isConnected = false;
                return;
            }

            // Get readers
            var readers = context.GetReaders();
            // An empty reader list is a normal outcome, not an exception: it is logged and
            // IsConnected stays false.
            if (readers == null || readers.Length == 0)
            {
                OnOutput?.Invoke("No NFC readers found. Ensure a reader is connected and drivers are installed.");
                _isConnected = false;
                return;
            }

            // Log available readers
            OnOutput?.Invoke("Available readers:");
            foreach (var r in readers)
            {
                OnOutput?.Invoke(r);
            }

            // Select reader (ACR1255U-J1 preferred)
            readerName = readers.FirstOrDefault(r => r.Contains("ACR1255U-J1", StringComparison.OrdinalIgnoreCase) ||
                                                    r.Contains("PICC", StringComparison.OrdinalIgnoreCase) ||
                                                    r.Contains("ACR", StringComparison.OrdinalIgnoreCase) ||
                                                    r.Contains("NFC", StringComparison.OrdinalIgnoreCase));
            // The first reader in the order GetReaders returned them that contains any keyword
            // wins; keywords are tested per reader, so an earlier reader matching only a generic
            // keyword is chosen over a later one matching the first keyword.
            if (readerName == null)
            {
                OnOutput?.Invoke("No compatible NFC reader found. Please connect a supported reader.");
                _isConnected = false;
                return;
            }

            // Initialize reader
            reader = new SCardReader(context);
            // The reader object is not connected to any card yet; CardInserted connects it on each
            // insertion.
            OnOutput?.Invoke($"NFC reader object created for {readerName}.");
            _isConnected = true;
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Failed to initialize NFC reader: {ex.Message}");
            OnOutput?.Invoke("Please check NFC reader connection, driver installation, and USB port.");
            _isConnected = false;
        }
    }

    public void StartCardDetection()
    {
        OnOutput?.Invoke($"Entering NfcManager.StartCardDetection at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        try
        {
            if (!IsConnected || readerName == null)
            {
                OnOutput?.Invoke("Cannot start card detection: NFC reader not initialized.");
                return;
            }

            monitor?.Dispose(); // a detection started again replaces the previous monitor
            monitor = new SCardMonitor(ContextFactory.Instance, SCardScope.User);
            monitor.CardInserted += CardInserted;
            monitor.CardRemoved += HandleCardRemoved;
            // Only the chosen reader is watched; insertions in other readers raise nothing here.
            monitor.Start(readerName);

            OnOutput?.Invoke($"Started NFC card detection on {readerName}.");
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Error starting card detection: {ex.Message}");
            // After a failure here IsConnected is false, so later starts refuse until Initialize
            // succeeds again.
            _isConnected = false;
        }
    }

    /// <summary>
    /// Cancels the monitor and detaches the handlers but keeps the monitor object; a later
    /// StartCardDetection disposes it before making a new one.
    /// </summary>
    public void StopCardDetection()
    {
        OnOutput?.Invoke($"Entering NfcManager.StopCardDetection at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        try
        {
            if (monitor != null)
            {
                monitor.Cancel();
                monitor.CardInserted -= CardInserted;
                monitor.CardRemoved -= HandleCardRemoved;
                OnOutput?.Invoke("Stopped NFC card detection.");
            }
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Error stopping card detection: {ex.Message}");
        }
    }

    private void HandleCardRemoved(object sender, CardStatusEventArgs args)
    {
        OnOutput?.Invoke($"Card removed from {args.ReaderName}");
        try
        {
            // Leave keeps the card in its current state; the reader object stays usable for the
            // next connect in CardInserted.
            reader?.Disconnect(SCardReaderDisposition.Leave);
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Error handling card removal: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs for each insertion on the watched reader: connect, read the UID for the log, then the
    /// OTP rounds. Every error is logged and swallowed here.
    /// </summary>
    private void CardInserted(object sender, CardStatusEventArgs args)
    {
        OnOutput?.Invoke($"Entering NfcManager.CardInserted at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        try
        {
            if (reader == null)
            {
                OnOutput?.Invoke("Reader is not initialized");
                return;
            }
            // Shared mode lets other applications use the card too, and any protocol the card
            // offers is accepted. If connecting fails the handler returns without trying the OTP
            // read.
            var sc = reader.Connect(args.ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
            if (sc != SCardError.Success)
            {
                OnOutput?.Invoke($"Error connecting to card: {SCardHelper.StringifyError(sc)}");
                return;
            }

            // UID reading
            var uid = new byte[10];
            var apdu = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            var response = new byte[256];
            var len = response.Length;
            // len goes in as the buffer size (256) and comes back as the reply length, which
            // includes two trailing status bytes.
            sc = reader.Transmit(apdu, apdu.Length, response, ref len);
            if (sc == SCardError.Success)
            {
                // The two trailing status bytes are dropped, so a 9-byte reply yields 7 UID bytes
                // printed as 14 hex digits. A failed UID read is only logged; the OTP read runs
                // regardless.
                Array.Copy(response, 0, uid, 0, len - 2);
                OnOutput?.Invoke($"Device detected. UID: {BitConverter.ToString(uid, 0, len - 2).Replace("-", "")}");
            }
            else
            {
                OnOutput?.Invoke($"Error reading UID: {SCardHelper.StringifyError(sc)}");
            }

            // Access OTP through HCE
            ReadOtpWithRetry();
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Error in card reading: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs up to MAX_RETRIES rounds, each trying the select path first and the direct read second;
    /// the first valid OTP ends the method. Between rounds it sleeps 1000 ms, then 2000 ms
    /// (doubling, capped at MAX_RETRY_DELAY), and no sleep follows the last round. The sleeps block
    /// the thread that is running CardInserted.
    /// </summary>
    private void ReadOtpWithRetry()
    {
        int retryCount = 0;
        int delay = INITIAL_RETRY_DELAY;

        while (retryCount < MAX_RETRIES)
        {
            try
            {
                if (TryReadHceOtp())
                {
                    return; // Success
                }
                else if (TryReadDirectOtp())
                {
                    return; // Success
                }

                retryCount++;
                if (retryCount < MAX_RETRIES)
                {
                    OnOutput?.Invoke($"Retry {retryCount} of {MAX_RETRIES} after {delay}ms");
                    System.Threading.Thread.Sleep(delay);
                    delay = Math.Min(delay * 2, MAX_RETRY_DELAY);
                }
            }
            catch (Exception ex)
            {
                // An exception counts as a round just like a plain failure and follows the same
                // delay schedule.
                OnOutput?.Invoke($"Error reading OTP (Attempt {retryCount + 1}): {ex.Message}");
                retryCount++;
                if (retryCount < MAX_RETRIES)
                {
                    System.Threading.Thread.Sleep(delay);
                    delay = Math.Min(delay * 2, MAX_RETRY_DELAY);
                }
            }
        }

        OnOutput?.Invoke("Failed to read OTP after all retries");
    }

    /// <summary>
    /// Selects an application on the card by its identifier. Only a reply ending in 0x90 0x00 goes
    /// on to ReadOtpData; any other reply or transmit error returns false, so the direct path is
    /// tried next.
    /// </summary>
    private bool TryReadHceOtp()
    {
        if (reader == null) return false;

        var aidHex = new byte[] { 0xD2, 0x76, 0x00, 0x00, 0x85, 0x01, 0x01 };
        // Five header bytes, the seven identifier bytes, then one trailing byte: 6 + 7 = 13 bytes.
        var apdu = new byte[6 + aidHex.Length];
        apdu[0] = 0x00; // CLA
        apdu[1] = 0xA4; // INS
        apdu[2] = 0x04; // P1
        apdu[3] = 0x00; // P2
        apdu[4] = (byte)aidHex.Length; // Lc
        Array.Copy(aidHex, 0, apdu, 5, aidHex.Length);
        apdu[5 + aidHex.Length] = 0x00; // Le

        var response = new byte[1024];
        var len = response.Length;
        var sc = reader.Transmit(apdu, apdu.Length, response, ref len);

        if (sc == SCardError.Success && response[len - 2] == 0x90 && response[len - 1] == 0x00)
        {
            OnOutput?.Invoke("HCE AID selected successfully.");
            return ReadOtpData();
        }
        return false;
    }

    /// <summary>
    /// Fallback that sends a fixed command with no select first; like ReadOtpData, it needs a reply
    /// longer than the two status bytes before ProcessOtpResponse is called.
    /// </summary>
    private bool TryReadDirectOtp()
    {
        if (reader == null) return false;

        OnOutput?.Invoke("Attempting direct OTP read");
        var apdu = new byte[] { 0xFF, 0xB0, 0x00, 0x00, 0x20 };
        var response = new byte[1024];
        var len = response.Length;
        var sc = reader.Transmit(apdu, apdu.Length, response, ref len);

        return sc == SCardError.Success && len > 2 && ProcessOtpResponse(response, len);
    }

    /// <summary>
    /// Called only after a successful select in TryReadHceOtp; its command differs from the direct
    /// read only in the first byte.
    /// </summary>
    private bool ReadOtpData()
    {
        if (reader == null) return false;

        var apdu = new byte[] { 0x00, 0xB0, 0x00, 0x00, 0x20 };
        var response = new byte[1024];
        var len = response.Length;
        var sc = reader.Transmit(apdu, apdu.Length, response, ref len);

        return sc == SCardError.Success && len > 2 && ProcessOtpResponse(response, len);
    }

    /// <summary>
    /// Strips the two trailing bytes, decodes the rest as UTF-8 and trims it, then raises
    /// OnKeyReceived before judging the format. Both callers pass only lengths above 2.
    /// </summary>
    private bool ProcessOtpResponse(byte[] response, int responseLength)
    {
        var otpData = new byte[responseLength - 2];
        Array.Copy(response, 0, otpData, 0, responseLength - 2);

        OnOutput?.Invoke($"Raw data: {BitConverter.ToString(otpData).Replace("-", "")}");

        // Convert ASCII to readable string
        var tagValue = System.Text.Encoding.UTF8.GetString(otpData).Trim();

        // Report raw NFC data to subscribers regardless of OTP format
        try
        {
            // Exceptions from subscribers are swallowed here so a failing handler cannot stop the
            // OTP check.
            OnKeyReceived?.Invoke(tagValue);
        }
        catch { }

        // Accepts exactly ten characters that long.TryParse reads: "0123456789" passes, while
        // "12345" and any ten characters containing letters fail. The return value decides whether
        // ReadOtpWithRetry stops.
        if (tagValue.Length == 10 && long.TryParse(tagValue, out long _))
        {
            OnOutput?.Invoke($"OTP received: {tagValue}");
            OnOtpReceived?.Invoke(tagValue);
            return true;
        }
        else
        {
            OnOutput?.Invoke($"Invalid OTP format: {tagValue}");
            return false;
        }
    }

    /// <summary>
    /// Exponential backoff: attempt 1 gives 1000 ms, 2 gives 2000, 3 gives 4000, and 4 would give
    /// 8000, capped to 5000.
    /// </summary>
    private int GetRetryDelay(int attempt)
    {
        return Math.Min(INITIAL_RETRY_DELAY * (int)Math.Pow(2, attempt - 1), MAX_RETRY_DELAY);
    }

    /// <summary>
    /// A second call returns at once, because isDisposed is set in finally, even after a failed
    /// teardown. Handlers are detached before the monitor is disposed; then the reader is
    /// disconnected and disposed, and the context is released and disposed.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
            return;

        try
        {
            if (monitor != null)
            {
                monitor.CardInserted -= CardInserted;
                monitor.CardRemoved -= HandleCardRemoved;
                monitor.Dispose();
            }
            reader?.Disconnect(SCardReaderDisposition.Leave);
            reader?.Dispose();
            context?.Release();
            context?.Dispose();
        }
        catch (Exception ex)
        {
            OnOutput?.Invoke($"Error disposing NFC resources: {ex.Message}");
        }
        finally
        {
            isDisposed = true;
            _isConnected = false;
        }
    }
}
