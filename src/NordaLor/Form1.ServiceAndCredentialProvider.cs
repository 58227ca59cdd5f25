/*
 * Runs the Windows Forms side of the app that links a login Credential Provider, a Windows service
 * and an OTP server. At startup Form1_Load sets up the tray icon, starts NFC, connects to the
 * server over TCP and starts the WiFi Direct listener. A named-pipe server takes newline-delimited
 * JSON requests from the Credential Provider and runs each one on the UI thread; a RequestOTP
 * request opens or extends the authentication window and sends a Generate request over the shared
 * tcpStream. Completion is signalled back through a global shared-memory segment, mutex and event.
 * The service buttons register and remove the service by running sc.exe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Text.Json;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordaLor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Asks the ipify service for this machine's public address and returns the response body
        /// as text. Any failure, such as no network or a timeout, is logged and turns into null, so
        /// callers must handle null.
        /// </summary>
        private async Task<string?> GetPublicIpAddress()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    // The client is disposed when the using block ends, whether the request
                    // succeeds or throws.
                    return await httpClient.GetStringAsync("https://api.ipify.org");
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to get public IP: {ex.Message}", txtOutput);
                    return null;
                }
            }
        }

        /// <summary>
        /// Click handler for the connect button, which toggles between connecting and
        /// disconnecting. It reads isTcpConnected to choose a branch. The button labels and the
        /// enabled state of the OTP buttons change only after the connection state has actually
        /// changed.
        /// </summary>
        private async void ConnectToServer(object sender, EventArgs e)
        {
            try
            {
                // The button is disabled while the async work runs so a second click cannot start
                // another connect or disconnect at the same time. The finally block turns it back
                // on.
                buttonConnect.Enabled = false;

                if (isTcpConnected)
                {
                    // After a disconnect, Generate, Verify and Fetch-10 are disabled, because they
                    // all need the open TCP stream.
                    DisconnectFromServer();
                    buttonConnect.Text = "재접속";
                    buttonGenerate.Enabled = false;
                    buttonVerify.Enabled = false;
                    buttonFetch10OTPs.Enabled = false;
                }
                else
                {
                    await ConnectToServerAsync();
                    // ConnectToServerAsync can return without connecting, so isTcpConnected is
                    // checked again. The OTP buttons are enabled only when the connection really
                    // exists.
                    if (isTcpConnected)
                    {
                        buttonConnect.Text = "연결 끊기";
                        buttonGenerate.Enabled = true;
                        buttonVerify.Enabled = true;
                        buttonFetch10OTPs.Enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Connect button error: {ex.Message}", txtOutput);
            }
            finally
            {
                // Runs on success, on failure and on exceptions, so the button is never left
                // disabled.
                buttonConnect.Enabled = true;
            }
        }

        /// <summary>
        /// Clears the stored OTPs, the OTP and log text boxes, the authentication window state and
        /// the grid display. The whole method runs under closeLock and returns early once the form
        /// is closing or disposed, so it does not touch controls that are being torn down.
        /// </summary>
        private void ClearAll(object? sender, EventArgs e)
        {
            try
            {
                // closeLock is the same lock that guards latestServerPublicKey in
                // ProcessCredentialProviderRequestAsync, so clearing and key reads do not
                // interleave.
                lock (closeLock)
                {
                    if (isFormClosing || this.IsDisposed)
                    {
                        return;
                    }

                    // When otpManager is null, the null-conditional skips the clear, and the UI
                    // and window state are still reset.
                    otpManager?.ClearOtps();

                    Logger.Log("Cleared all OTPs", txtOutput);

                    if (textBoxOTP != null && !textBoxOTP.IsDisposed)
                    {
                        textBoxOTP.InvokeIfRequired(() =>
                        {
                            textBoxOTP.Clear();
                        });
                    }

                    if (txtOutput != null && !txtOutput.IsDisposed)
                    {
                        txtOutput.InvokeIfRequired(() =>
                        {
                            txtOutput.Clear();
                        });
                    }

                    // Reset authentication window and related flags
                    StopAuthTimer();
                    // Resetting these fields, together with StopAuthTimer, ends any open
                    // authentication window. The next NFC tag or Credential Provider request then
                    // has to start a new window.
                    lastNfcAuthAt = null;
                    awaitingRetag = false;
                    firstTagAt = null;

                    // Invalidate is called only on a panel whose handle exists, because
                    // marshalling a call to a control with no handle cannot work. The repaint then
                    // shows the cleared state.
                    if (gridPanel != null && !gridPanel.IsDisposed && gridPanel.IsHandleCreated)
                    {
                        gridPanel.InvokeIfRequired(() =>
                        {
                            gridPanel.Invalidate();
                        });
                    }

                    Logger.Log("All data cleared successfully", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"ClearAll error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
            }
        }

        /// <summary>
        /// Creates the system tray icon and its menu. It also hooks the form's Resize event so that
        /// minimizing hides the window to the tray instead of the taskbar. Failures are logged
        /// only, so the app keeps running without a tray icon.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            try
            {
                notifyIcon1 = new NotifyIcon
                {
                    Icon = SystemIcons.Application,
                    Text = "NordaLor - NFC Authentication System",
                    Visible = true
                };

                ContextMenuStrip contextMenu = new ContextMenuStrip();
                // Show and double-click both restore the window the same way: show it, set the
                // state to Normal, put it back in the taskbar and give it focus.
                contextMenu.Items.Add("Show", null, (s, e) =>
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    this.Activate();
                });
                contextMenu.Items.Add("Hide", null, (s, e) => { this.Hide(); });
                contextMenu.Items.Add("-");
                contextMenu.Items.Add("Exit", null, (s, e) =>
                {
                    // isFormClosing is set before Application.Exit. ShowNotification, ClearAll and
                    // the pipe server loop check this flag, so they stop acting while shutdown
                    // runs.
                    isFormClosing = true;
                    Application.Exit();
                });

                notifyIcon1.ContextMenuStrip = contextMenu;

                notifyIcon1.DoubleClick += (s, e) =>
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    this.Activate();
                };

                // This handler is attached once per call, so calling InitializeNotifyIcon again
                // would add a second hide-on-minimize handler.
                this.Resize += (s, e) =>
                {
                    if (this.WindowState == FormWindowState.Minimized)
                    {
                        this.Hide();
                        ShowNotification("NordaLor", "Application is still running in the system tray.", ToolTipIcon.Info, 3000);
                    }
                };

                Logger.Log("NotifyIcon initialized successfully", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"NotifyIcon initialization error: {ex.Message}", txtOutput);
            }
        }

        /// <summary>
        /// Shows a tray balloon and logs it. duration is passed to ShowBalloonTip in milliseconds,
        /// so the default of 3000 is three seconds.
        /// </summary>
        private void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int duration = 3000)
        {
            try
            {
                // No balloon appears before the tray icon exists or once shutdown has begun.
                if (notifyIcon1 != null && !isFormClosing)
                {
                    notifyIcon1.ShowBalloonTip(duration, title, message, icon);
                    Logger.Log($"Notification shown: {title} - {message}", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"ShowNotification error: {ex.Message}", txtOutput);
            }
        }

        /// <summary>
        /// Startup sequence, in this order: tray icon, window position, Windows Update status,
        /// login task, NFC, server connection, WiFi Direct, then a started notification. Each later
        /// stage has its own try/catch, so a failure in NFC, connect or WiFi Direct is logged and
        /// the next stage still runs. An exception outside those inner blocks, such as from the
        /// update check, skips the rest of the sequence and shows an error box.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                Logger.Log("Form loading...", txtOutput);

                InitializeNotifyIcon();

                // Places the window in the bottom-right corner of the primary screen's working
                // area, so it sits above the taskbar. For example, a 1920x1040 working area and a
                // 400x300 form give the location (1520, 740).
                this.StartPosition = FormStartPosition.Manual;
                var screen = Screen.PrimaryScreen;
                int x = screen.WorkingArea.Right - this.Width;
                int y = screen.WorkingArea.Bottom - this.Height;
                this.Location = new Point(x, y);

                this.ShowInTaskbar = true;

                // This check is awaited, so the later stages wait until it finishes.
                await CheckAndUpdateWindowsUpdateStatusAsync();

                try
                {
                    dravonixLoginTask.StartAsync();
                }
                catch (Exception ex)
                {
                    Logger.Log($"DravonixLoginTask initialization error: {ex.Message}", txtOutput);
                    MessageBox.Show($"Failed to initialize DravonixLoginTask: {ex.Message}\n\nThe application will continue with limited functionality.",
                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Auto-initialize NFC on startup
                try
                {
                    // Initialization happens only when NFC is not already connected, which stops a
                    // second Initialize or a second detection loop on the same reader.
                    if (nfcManager != null && !nfcManager.IsConnected)
                    {
                        Logger.Log("Auto-initializing NFC on startup...", txtOutput);
                        nfcManager.Initialize();
                        nfcManager.StartCardDetection();
                        UpdateConnectionStatus();
                        Logger.Log("NFC auto-initialization completed", txtOutput);
                    }
                }
                catch (Exception nfcEx)
                {
                    Logger.Log($"NFC auto-initialization error: {nfcEx.Message}", txtOutput);
                }

                // Auto-connect to server before WiFi Direct
                // This ensures OTP can be generated immediately after authentication starts
                // IMPORTANT: Use ConnectToServerAsync() directly instead of ConnectToServer() to avoid button state issues
                try
                {
                    await Task.Delay(500); // Small delay to ensure form is fully loaded
                    
                    // Auto-connect needs a non-blank IP and port and no existing connection. It
                    // also requires that the form is not closing or disposed, because the 500 ms
                    // delay gives the user time to close it.
                    if (!string.IsNullOrWhiteSpace(textBoxIP?.Text)
                        && !string.IsNullOrWhiteSpace(textBoxPort?.Text) && !isTcpConnected
                        && !isFormClosing && !this.IsDisposed)
                    {
                        Logger.Log("Auto-connecting to server on startup...", txtOutput);
                        
                        // Call ConnectToServerAsync directly instead of ConnectToServer to avoid button state issues
                        await ConnectToServerAsync();
                        
                        if (isTcpConnected)
                        {
                            Logger.Log("Auto-connection to server successful", txtOutput);
                            UpdateConnectionStatus();
                        }
                        else
                        {
                            Logger.Log("Auto-connection to server failed (will retry on manual connect)", txtOutput);
                        }
                    }
                    else
                    {
                        Logger.Log("Skipping auto-connect: Missing server IP/Port or already connected", txtOutput);
                    }
                }
                catch (Exception connectEx)
                {
                    Logger.Log($"Server auto-connection error: {connectEx.Message}", txtOutput);
                }

                // Start WiFi Direct listener
                // Started after server connection to ensure OTP can be generated immediately
                try
                {
                    // The listener starts after the connect attempt, whether that attempt
                    // succeeded or not, so a phone's presence can arrive while a server connection
                    // already exists.
                    if (wifiDirectManager != null)
                    {
                        Logger.Log("Starting WiFi Direct listener...", txtOutput);
                        await wifiDirectManager.StartListeningAsync();
                        UpdatePresenceMonitorStatus();
                    }
                }
                catch (Exception wifiEx)
                {
                    Logger.Log($"WiFi Direct listener startup error: {wifiEx.Message}", txtOutput);
                }

                ShowNotification("NordaLor Started", "NFC Authentication System is running.", ToolTipIcon.Info, 3000);

                Logger.Log("Form loaded successfully", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Form load error: {ex.Message}", txtOutput);
                MessageBox.Show($"Error loading form: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Registers the service as an auto-start Windows service and starts it. If no executable
        /// is found but a service with that name already exists, it only tries to start that
        /// service. If the executable is found, any existing entry is stopped and deleted first,
        /// then the service is created fresh.
        /// </summary>
        private async void RegisterService_Click(object sender, EventArgs e)
        {
            try
            {
                // The candidate paths are checked in this order: next to this app, then a build
                // output folder below the app folder, then the same build folder in a sibling
                // directory.
                string[] possiblePaths = {
                    Path.Combine(Application.StartupPath, "BravaTro.exe"),
                    Path.Combine(Application.StartupPath, "BravaTro", "bin", "x64", "Debug", "net8.0-windows", "win-x64", "BravaTro.exe"),
                    Path.Combine(Application.StartupPath, "..", "BravaTro", "bin", "x64", "Debug", "net8.0-windows", "win-x64", "BravaTro.exe")
                };

                // FirstOrDefault returns the first candidate that exists, or null when none of
                // them does.
                string? servicePath = possiblePaths.FirstOrDefault(p => File.Exists(p));

                if (servicePath == null)
                {
                    // A start that fails here falls through to the not-found error box.
                    if (await CheckServiceExistsAsync())
                    {
                        var (startSuccess, _) = await RunScCommandAsync("start BravaTro");
                        if (startSuccess)
                        {
                            MessageBox.Show("Service started successfully!", "Success",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }

                    MessageBox.Show(
                        "Service executable not found.\n\n" +
                        "Please build the BravaTro project first, or run install_service.bat as Administrator.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The path is made absolute because the service manager starts the binary without
                // this app's working directory, and the third candidate contains "..".
                servicePath = Path.GetFullPath(servicePath);

                // Creating a service fails while a service with the same name is still registered,
                // so an existing one is stopped and deleted first. The one-second pauses space
                // those steps apart before create runs.
                if (await CheckServiceExistsAsync())
                {
                    await RunScCommandAsync("stop BravaTro");
                    await Task.Delay(1000);
                    await RunScCommandAsync("delete BravaTro");
                    await Task.Delay(1000);
                }

                // sc.exe needs a space after each "=". The escaped quotes end up in the stored
                // binary path, so a path with spaces still names one file. For example, C:\Program
                // Files\App\BravaTro.exe is passed as binPath= "\"C:\Program
                // Files\App\BravaTro.exe\"".
                var (createSuccess, createOutput) = await RunScCommandAsync(
                    $"create BravaTro binPath= \"\\\"{servicePath}\\\"\" start= auto DisplayName= \"NordaLor Authentication Service\"");

                if (!createSuccess)
                {
                    MessageBox.Show($"Failed to create service. Run as Administrator.\n\nError: {createOutput}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The result of setting the description is ignored, because only create and start
                // decide success.
                await RunScCommandAsync("description BravaTro \"Provides 2-Factor Authentication for Windows login via NordaLor\"");

                var (startSuccessFinal, startOutput) = await RunScCommandAsync("start BravaTro");

                if (startSuccessFinal)
                {
                    MessageBox.Show("Service registered and started successfully!", "Success",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Logger.Log("BravaTro registered and started", txtOutput);
                }
                else
                {
                    MessageBox.Show("Service registered but failed to start. Check Windows Event Log for details.", "Warning",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Logger.Log($"Service start failed: {startOutput}", txtOutput);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error registering service: {ex.Message}\n\nNote: This operation requires Administrator privileges.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Log($"Error registering service: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
            }
        }

        /// <summary>
        /// Reports whether the service is registered. "sc query" prints SERVICE_NAME for a service
        /// that exists, so the text match also counts as found when the exit code is nonzero.
        /// </summary>
        private async Task<bool> CheckServiceExistsAsync()
        {
            var (success, output) = await RunScCommandAsync("query BravaTro");
            return success || output.Contains("SERVICE_NAME");
        }

        /// <summary>
        /// Runs sc.exe without a window and captures its output. It returns true only for exit code
        /// 0, together with standard output followed by standard error. If the process cannot start
        /// or fails to run, it returns false with the exception message as the output.
        /// </summary>
        private async Task<(bool success, string output)> RunScCommandAsync(string arguments)
        {
            try
            {
                using (System.Diagnostics.Process process = new()
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        Verb = "runas"
                    }
                })
                {
                    process.Start();
                    // Standard output is read to the end before standard error. The exit code is
                    // read only after WaitForExitAsync, when it is available.
                    string output = await process.StandardOutput.ReadToEndAsync();
                    string error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();

                    // The two streams are joined with no separator, so callers that search the
                    // text, such as CheckServiceExistsAsync, see both.
                    return (process.ExitCode == 0, output + error);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Removes the service by running "stop" and then "delete". Only the delete exit code
        /// decides whether success or failure is shown.
        /// </summary>
        private async void UnregisterService_Click(object sender, EventArgs e)
        {
            try
            {
                using (System.Diagnostics.Process process = new()
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = "stop BravaTro",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    }
                })
                {
                    // The stop result is ignored. A service that is already stopped makes stop
                    // fail, and the delete below must still run.
                    process.Start();
                    await process.WaitForExitAsync();
                }

                using (System.Diagnostics.Process process = new()
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = "delete BravaTro",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    }
                })
                {
                    process.Start();
                    string output = await process.StandardOutput.ReadToEndAsync();
                    await process.WaitForExitAsync();

                    // Only standard output is redirected for delete, so the failure box shows the
                    // text sc.exe printed there.
                    if (process.ExitCode == 0)
                    {
                        MessageBox.Show("Service unregistered successfully!", "Success",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Failed to unregister service. Error: {output}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error unregistering service: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Log($"Error unregistering service: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
            }
        }

        
        /// <summary>
        /// Polls the service for a login that is waiting for a second factor, and treats the result
        /// as an edge trigger. The first poll that sees status "pending" with RequestOTP set opens
        /// the authentication window and sends one Generate request. Later polls with that state do
        /// nothing. Any other state, including null when the service cannot be reached, ends the
        /// tracked login once and clears the flag.
        /// </summary>
        private async Task CheckPendingAuthAsync()
        {
            var state = await ServiceIpcClient.GetAuthStateAsync();
            if (state != null && state.Status == "pending" && state.RequestOTP)
            {
                // This guard makes one pending login produce exactly one OTP request, however
                // often the method is polled.
                if (_isPendingAuthActive) return;
                _isPendingAuthActive = true;
                _pendingAuthUsername = state.Username;
                Logger.Log($"2FA: Pending login for {state.Domain}\\{state.Username}, requesting OTP", txtOutput);
                // Setting lastNfcAuthAt to now and starting the timer opens the same
                // authentication window that an NFC tag or a Credential Provider request opens.
                lastNfcAuthAt = DateTime.Now;
                StartAuthTimer();
                await AutoRequestOtpForAuthAsync();
            }
            else if (_isPendingAuthActive)
            {
                // Reached only while a login was being tracked, so the end is logged once. A
                // pending state without RequestOTP also ends the tracking here.
                Logger.Log($"2FA: Pending login for {_pendingAuthUsername} ended ({state?.Status ?? "service not reachable"})", txtOutput);
                _isPendingAuthActive = false;
                _pendingAuthUsername = null;
            }
        }

        /// <summary>
        /// Accept loop for the Credential Provider's named pipe. Each pass creates a new server
        /// instance, waits for one client, and hands the connected stream to
        /// HandleCredentialProviderClientAsync on the thread pool. The handler then owns the stream
        /// and disposes it, and the loop goes straight back to waiting. The loop ends on
        /// cancellation or once isFormClosing is set.
        /// </summary>
        private async Task RunCredentialProviderPipeServerAsync(CancellationToken cancellationToken)
        {
            try
            {
                Logger.Log($"Starting Credential Provider Named Pipe server on: {CredentialProviderPipeName}", txtOutput);
            }
            catch { }

            while (!cancellationToken.IsCancellationRequested && !isFormClosing)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    // Up to 5 instances of this pipe name can exist at once, so several clients
                    // can be served in parallel. Asynchronous options are needed for
                    // WaitForConnectionAsync to honour the cancellation token.
                    server = new NamedPipeServerStream(
                        CredentialProviderPipeName,
                        PipeDirection.InOut,
                        5,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    Logger.Log($"Credential Provider pipe server waiting for connection on: {CredentialProviderPipeName}...", txtOutput);

                    using (cancellationToken.Register(() => server.Dispose())) // the token alone does not end a wait off Windows
                        await server.WaitForConnectionAsync(cancellationToken);

                    // The stream is passed to the handler only if a client is actually connected.
                    if (server.IsConnected)
                    {
                        Logger.Log($"Credential Provider connected to pipe", txtOutput);
                        // The handler is not awaited, so the next server instance is created at
                        // once instead of after this client finishes.
                        _ = Task.Run(async () =>
                        {
                            await HandleCredentialProviderClientAsync(server, cancellationToken);
                        }, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // On any other error the instance is disposed and the loop pauses a second
                    // before creating a new one, so a failure that keeps repeating does not spin
                    // the CPU.
                    Logger.Log($"Credential Provider pipe server error: {ex.Message}", txtOutput);
                    server?.Dispose();
                    await Task.Delay(1000, cancellationToken);
                }
            }

            Logger.Log("Credential Provider pipe server stopped", txtOutput);
        }

        /// <summary>
        /// Serves one pipe client with a line protocol: each non-blank line is one JSON request,
        /// and each gets exactly one JSON response line, written in order. The loop ends when the
        /// client disconnects, when ReadLineAsync returns null at end of stream, or on
        /// cancellation, and the stream is then disposed.
        /// </summary>
        private async Task HandleCredentialProviderClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
        {
            try
            {
                using var reader = new StreamReader(server, Encoding.UTF8);
                // The writer uses UTF-8 with no byte-order mark, so the first response line does
                // not start with BOM bytes the client would have to skip. AutoFlush sends each
                // response as soon as it is written.
                using var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };

                string? line;
                // Blank lines are read and dropped without a reply, so a client must not wait for
                // an answer to one.
                while (!cancellationToken.IsCancellationRequested && server.IsConnected && (line = await reader.ReadLineAsync()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        Logger.Log($"Credential Provider request: {line}", txtOutput);
                        string response = await (Task<string>)Invoke(new Func<Task<string>>(() => ProcessCredentialProviderRequestAsync(line))); // on the UI thread: it reads and starts its controls
                        await writer.WriteLineAsync(response);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Credential Provider client handler error: {ex.Message}", txtOutput);
            }
            finally
            {
                server?.Dispose();
            }
        }

        /// <summary>
        /// Tells the Credential Provider that 2FA finished, through three global kernel objects. A
        /// JSON message is written into the shared segment while the named mutex is held, and then
        /// the auto-reset event is set to wake a waiter. The data is written before the event is
        /// set, so a woken reader finds the message already in place. All failures are logged and
        /// not thrown.
        /// </summary>
        private void Signal2FACompleteToCredentialProvider()
        {
            // Signal the Credential Provider that 2FA is complete
            try
            {
                Logger.Log("Signal2FA: Creating/opening shared memory: Global\\NordaLor2FAShared", txtOutput);
                // The "Global\" prefix puts the objects in the namespace shared across sessions,
                // so a process in another session, such as the login screen, can open them by the
                // same names. The segment is 8192 bytes.
                using (var segment = MemoryMappedFile.CreateOrOpen("Global\\NordaLor2FAShared", 8192, MemoryMappedFileAccess.ReadWrite))
                {
                    Logger.Log("Signal2FA: Shared memory created/opened successfully", txtOutput);
                    bool mutexCreated;
                    Mutex? mutex = null;
                    try
                    {
                        mutex = new Mutex(false, "Global\\NordaLor2FAMutex", out mutexCreated);
                        Logger.Log($"Signal2FA: Mutex created/opened (created={mutexCreated})", txtOutput);
                    }
                    catch (System.Threading.WaitHandleCannotBeOpenedException)
                    {
                        mutex = new Mutex(false, "Global\\NordaLor2FAMutex", out mutexCreated);
                        Logger.Log($"Signal2FA: Mutex created new (created={mutexCreated})", txtOutput);
                    }

                    // The write waits at most two seconds for the mutex. On timeout nothing is
                    // written, but the event below is still set.
                    if (mutex != null && mutex.WaitOne(2000))
                    {
                        try
                        {
                            using (var accessor = segment.CreateViewAccessor(0, 8192, MemoryMappedFileAccess.Write))
                            {
                                string dataToWrite = JsonSerializer.Serialize(new { Status = "ok", Command = "2FAComplete", Timestamp = DateTime.Now });
                                byte[] dataBytes = Encoding.UTF8.GetBytes(dataToWrite);
                                // Layout: a 4-byte length at offset 0, then the UTF-8 bytes from
                                // offset 4. The cap of 8000 keeps 4 + length inside the 8192-byte
                                // segment. For example, a 90-byte JSON text writes 90 at offset 0
                                // and the bytes at offsets 4 to 93.
                                int writeLen = Math.Min(dataBytes.Length, 8000);
                                // Write(0, int) stores the length as a 32-bit integer, which is
                                // why the text starts at offset 4.
                                accessor.Write(0, writeLen);
                                accessor.WriteArray(4, dataBytes, 0, writeLen);
                                Logger.Log($"Signal2FA: Data written to shared memory: {writeLen} bytes, content: {dataToWrite}", txtOutput);
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                            Logger.Log("Signal2FA: Mutex released", txtOutput);
                        }
                    }
                    else
                    {
                        Logger.Log($"Signal2FA: Failed to acquire mutex (mutex is null: {mutex == null})", txtOutput);
                    }

                    // Open the existing global event, or create it if missing
                    EventWaitHandle? eventHandle = null;
                    bool eventCreated = false;
                    try
                    {
                        // The existing event is opened first, so this code reuses the handle
                        // another process created and leaves its security as it is.
                        eventHandle = EventWaitHandle.OpenExisting("Global\\NordaLor2FAEvent");
                        Logger.Log($"Signal2FA: Event opened existing: Global\\NordaLor2FAEvent", txtOutput);
                    }
                    catch (System.Threading.WaitHandleCannotBeOpenedException)
                    {
                        // Auto-reset with an initial state of false: one Set later releases a
                        // single waiting thread and the event then resets on its own.
                        eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\NordaLor2FAEvent", out eventCreated);
                        if (eventHandle != null && eventCreated)
                        {
                            // Set proper security on new event
                            try
                            {
                                // On a newly created event, everyone gets only Synchronize, which
                                // is enough to wait on it, and the current user gets full control.
                                // If setting this fails, that is logged and the event is still
                                // used.
                                var eventSecurity = new EventWaitHandleSecurity();
                                var everyoneAce = new EventWaitHandleAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                    EventWaitHandleRights.Synchronize,
                                    AccessControlType.Allow);
                                eventSecurity.AddAccessRule(everyoneAce);
                                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                                eventHandle.SetAccessControl(eventSecurity);
                                Logger.Log($"Signal2FA: Event created new with security (created={eventCreated}): Global\\NordaLor2FAEvent", txtOutput);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log($"Signal2FA: Event created but security setting failed (non-fatal): {ex.Message}", txtOutput);
                            }
                        }
                        else
                        {
                            Logger.Log($"Signal2FA: Event created new (created={eventCreated}): Global\\NordaLor2FAEvent", txtOutput);
                        }
                    }

                    // The event handle and the mutex are closed here by hand, because they are not
                    // in using blocks.
                    if (eventHandle != null)
                    {
                        eventHandle.Set();
                        Logger.Log("Signal2FA: Event signaled successfully", txtOutput);
                        eventHandle.Dispose();
                    }
                    else
                    {
                        Logger.Log("Signal2FA: Failed to create/open event", txtOutput);
                    }

                    if (mutex != null)
                    {
                        mutex.Dispose();
                    }

                    Logger.Log($"✓ 2FA complete signal sent to Credential Provider (eventCreated={eventCreated})", txtOutput);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Signal2FACompleteToCredentialProvider error: {ex.Message} | StackTrace: {ex.StackTrace}", txtOutput);
            }
        }

        /// <summary>
        /// Handles one Credential Provider request. It parses a JSON object, reads its Command, and
        /// answers with a JSON object that has Status and ErrorMessage. Only RequestOTP is handled,
        /// and only while connected to the server. Anything else yields an error response, and any
        /// exception, such as malformed JSON or a non-string Command, becomes an error response
        /// with the exception message, so the pipe client always gets a reply.
        /// </summary>
        private async Task<string> ProcessCredentialProviderRequestAsync(string message)
        {
            try
            {
                // Values stay as JsonElement, so a field of the wrong type fails only when
                // GetString is called on it, and that is caught below.
                var request = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(message);

                if (request == null || !request.ContainsKey("Command"))
                {
                    return JsonSerializer.Serialize(new { Status = "error", ErrorMessage = "Invalid request" });
                }

                // A JSON null Command reads as an empty string and ends in the Unknown command
                // reply.
                string command = request["Command"].GetString() ?? "";

                if (command == "RequestOTP")
                {
                    // Credential Provider requests OTP generation
                    // 1) Start 60-second auth window
                    // 2) Ensure TCP connection is active
                    // 3) Send Generate request
                    string? username = request.ContainsKey("Username") ? request["Username"].GetString() : null;
                    string? domain = request.ContainsKey("Domain") ? request["Domain"].GetString() : null;

                    // Missing Username or Domain fields are left null and only affect this log
                    // line. They are not sent to the server.
                    Logger.Log($"🔐 OTP request from Credential Provider: {domain}\\{username}", txtOutput);

                    // Start 60-second authentication/communication window when Credential Provider requests OTP
                    if (isTcpConnected)
                    {
                        string? serverKeyCopy = null;
                        // The server key is copied under closeLock, so the comparisons below all
                        // work on one value even if another thread replaces the key.
                        lock (closeLock)
                        {
                            serverKeyCopy = latestServerPublicKey;
                        }

                        // Start or extend the window only if a server PublicKey exists
                        if (!string.IsNullOrEmpty(serverKeyCopy))
                        {
                            // Check if window should be started or extended
                            bool shouldStartNewWindow = (lastWindowServerKey != serverKeyCopy) || !IsAuthWindowActive();
                            
                            // A new window starts when the server key differs from the one the
                            // last window was opened for, or when no window is active. Otherwise
                            // only lastNfcAuthAt is refreshed, without restarting the timer. With
                            // no server key, neither happens, but the OTP request below is still
                            // sent.
                            if (shouldStartNewWindow)
                            {
                                lastNfcAuthAt = DateTime.Now;
                                StartAuthTimer();
                                lastWindowServerKey = serverKeyCopy;
                                Logger.Log($"Authentication window started for Credential Provider OTP request (60 seconds)", txtOutput);
                            }
                            else
                            {
                                // Extend window time even if already active
                                lastNfcAuthAt = DateTime.Now;
                                Logger.Log($"Authentication window extended for Credential Provider OTP request", txtOutput);
                            }
                        }
                        else
                        {
                            Logger.Log($"Warning: No server PublicKey available, authentication window not started", txtOutput);
                        }

                        // Pre-create shared memory and event to ensure they exist before login screen checks
                        try
                        {
                            // Opens or creates the segment, mutex and event ahead of time with the
                            // same names, sizes and event security as
                            // Signal2FACompleteToCredentialProvider. Every handle opened here is
                            // closed again at once. Each failure is logged and does not stop the
                            // OTP request.
                            using (var segment = MemoryMappedFile.CreateOrOpen("Global\\NordaLor2FAShared", 8192, MemoryMappedFileAccess.ReadWrite))
                            {
                                Logger.Log("Pre-created shared memory: Global\\NordaLor2FAShared", txtOutput);
                                try
                                {
                                    bool mutexCreated;
                                    using (var mutex = new Mutex(false, "Global\\NordaLor2FAMutex", out mutexCreated))
                                    {
                                        Logger.Log($"Pre-created mutex (created={mutexCreated}): Global\\NordaLor2FAMutex", txtOutput);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"Pre-create mutex warning: {ex.Message}", txtOutput);
                                }
                                
                                try
                                {
                                    EventWaitHandle? preEventHandle = null;
                                    bool preEventCreated = false;
                                    try
                                    {
                                        preEventHandle = EventWaitHandle.OpenExisting("Global\\NordaLor2FAEvent");
                                        Logger.Log($"Pre-opened existing event: Global\\NordaLor2FAEvent", txtOutput);
                                    }
                                    catch (System.Threading.WaitHandleCannotBeOpenedException)
                                    {
                                        preEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\NordaLor2FAEvent", out preEventCreated);
                                        if (preEventHandle != null && preEventCreated)
                                        {
                                            try
                                            {
                                                var eventSecurity = new EventWaitHandleSecurity();
                                                var everyoneAce = new EventWaitHandleAccessRule(
                                                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                    EventWaitHandleRights.Synchronize,
                                                    AccessControlType.Allow);
                                                eventSecurity.AddAccessRule(everyoneAce);
                                                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                                                preEventHandle.SetAccessControl(eventSecurity);
                                                Logger.Log($"Pre-created event with security (created={preEventCreated}): Global\\NordaLor2FAEvent", txtOutput);
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Log($"Pre-create event: Event created but security setting failed (non-fatal): {ex.Message}", txtOutput);
                                            }
                                        }
                                        else
                                        {
                                            Logger.Log($"Pre-created event (created={preEventCreated}): Global\\NordaLor2FAEvent", txtOutput);
                                        }
                                    }
                                    
                                    // The handle is closed at once, because the later signalling
                                    // step opens the event again by name.
                                    if (preEventHandle != null)
                                    {
                                        preEventHandle.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"Pre-create event warning: {ex.Message}", txtOutput);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"Pre-create shared memory warning (non-fatal): {ex.Message}", txtOutput);
                        }
                        Logger.Log($"Triggering OTP generation for Credential Provider...", txtOutput);
                        // AutoRequestOtpForAuthAsync catches and logs its own failures, so
                        // reaching the next line means the Generate request was attempted, not
                        // that the server received it.
                        await AutoRequestOtpForAuthAsync();
                        return JsonSerializer.Serialize(new { Status = "ok", ErrorMessage = "OTP generation triggered" });
                    }
                    else
                    {
                        Logger.Log($"Cannot generate OTP: Not connected to server", txtOutput);
                        return JsonSerializer.Serialize(new { Status = "error", ErrorMessage = "Not connected to server" });
                    }
                }

                // Reached for any Command other than RequestOTP.
                return JsonSerializer.Serialize(new { Status = "error", ErrorMessage = "Unknown command" });
            }
            catch (Exception ex)
            {
                Logger.Log($"ProcessCredentialProviderRequestAsync error: {ex.Message}", txtOutput);
                return JsonSerializer.Serialize(new { Status = "error", ErrorMessage = ex.Message });
            }
        }

        /// <summary>
        /// Sends one Generate request to the OTP server over the open TCP stream. It does nothing
        /// when not connected or when tcpStream is null, and it logs failures instead of throwing.
        /// Callers therefore get no signal of whether the request went out.
        /// </summary>
        private async Task AutoRequestOtpForAuthAsync()
        {
            try
            {
                if (!isTcpConnected || tcpStream == null)
                {
                    return;
                }

                // A blank user ID field is sent as "default". The text box is read here, which is
                // why ProcessCredentialProviderRequestAsync is run on the UI thread.
                var clientRequest = new ClientRequest
                {
                    Command = "Generate",
                    UserId = string.IsNullOrWhiteSpace(textBoxUserId.Text) ? "default" : textBoxUserId.Text,
                    ClientType = "DravonixApp"
                };

                // The request is one JSON object followed by "\n", the same one-message-per-line
                // framing the pipe protocol uses. The flush pushes it out immediately instead of
                // leaving it buffered.
                string json = JsonSerializer.Serialize(clientRequest) + "\n";
                byte[] requestBytes = Encoding.UTF8.GetBytes(json);
                await tcpStream.WriteAsync(requestBytes, 0, requestBytes.Length);
                await tcpStream.FlushAsync();

                Logger.Log("2FA: OTP Generate request sent to server", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"2FA: Auto OTP request failed: {ex.Message}", txtOutput);
            }
        }
    }
}
