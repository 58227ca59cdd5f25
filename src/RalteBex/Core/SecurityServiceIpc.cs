/*
 * Serves UI clients over a local named pipe using newline-delimited JSON. StartListeningAsync
 * accepts one connection at a time and hands each to HandleClientAsync on its own task, so several
 * clients can be served at once. Each request line is parsed into an IpcCommand, dispatched by
 * ProcessCommand to a handler, and answered with one serialized IpcResponse line. Connected pipes
 * are kept in a shared list under _clientsLock, so SendThreatNotificationAsync can push threat
 * lines to every client, and writes to one pipe are serialized by locking on the pipe object
 * itself. Until SetService is called, status queries return fallback data and block or allow
 * requests return an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RalteBex.Models;

namespace RalteBex.Core
{
    /// <summary>
    /// IPC helper class for communicating with UI clients via named pipes
    /// </summary>
    public class SecurityServiceIpc : IDisposable
    {
        /// <summary>
        /// Clients must open a pipe with this exact name on the local machine, and every server
        /// instance below is created with it.
        /// </summary>
        private const string PipeName = "RalteBexPipe";
        private readonly ILogger<SecurityServiceIpc> _logger;
        private NamedPipeServerStream? _pipeServer;
        /// <summary>
        /// Set once by Dispose. The listen loop checks it at the top of each pass, so no new pipe
        /// instance is created after disposal.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Null until SetService is called. Every command handler accepts null and then either
        /// falls back or answers with an error.
        /// </summary>
        private DravonixSecurityWindowsService? _service;
        /// <summary>
        /// Pipes with a live client. An entry is added after a connection succeeds and removed when
        /// the client's handler ends or when a threat notification to it fails. The list is only
        /// read or changed while holding _clientsLock.
        /// </summary>
        private readonly List<NamedPipeServerStream> _connectedClients = new();
        private readonly object _clientsLock = new();

        /// <summary>
        /// Raised on the client's handler task for each line with a non-empty Command, before the
        /// response is computed. An exception from a subscriber is caught by the handler's generic
        /// catch, and no response is written for that line.
        /// </summary>
        public event EventHandler<IpcCommand>? CommandReceived;
        /// <summary>
        /// Raised with the text "Connected" once per accepted connection, on the listener's task,
        /// before that client's handler task starts.
        /// </summary>
        public event EventHandler<string>? ClientConnected;

        public SecurityServiceIpc(ILogger<SecurityServiceIpc> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Can be called after listening has started. Each command passes _service to
        /// ProcessCommand at the moment it is processed, so later requests see the new service.
        /// </summary>
        public void SetService(DravonixSecurityWindowsService service)
        {
            _service = service;
        }

        /// <summary>
        /// Start listening for IPC connections from UI clients
        /// </summary>
        public async Task StartListeningAsync(CancellationToken cancellationToken)
        {
            // Each pass creates one pipe instance, waits for a client, then loops to create the
            // next instance. Failures are logged and retried after a short pause until
            // cancellation or disposal.
            while (!cancellationToken.IsCancellationRequested && !_isDisposed)
            {
                NamedPipeServerStream? pipeServer = null;
                try
                {
                    // Create pipe server for UI communication with multiple instances support
                    pipeServer = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        5,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    _logger.LogInformation("Waiting for IPC client connection on pipe: {PipeName}...", PipeName);

                    // Wait for client connection
                    await pipeServer.WaitForConnectionAsync(cancellationToken);

                    _logger.LogInformation("IPC client connected successfully to pipe: {PipeName}", PipeName);
                    ClientConnected?.Invoke(this, "Connected");

                    // Add to connected clients list
                    lock (_clientsLock)
                    {
                        // The pipe is registered before its handler starts, so a notification sent
                        // right after connecting already reaches this client.
                        _connectedClients.Add(pipeServer);
                    }

                    // Handle client communication in separate task
                    var clientPipe = pipeServer;
                    // Clearing the local keeps the catch blocks from disposing a pipe that the
                    // handler now owns.
                    pipeServer = null; // Don't dispose here, let HandleClientAsync do it
                    // This task is not awaited, so the loop returns at once to open the next
                    // instance while this client is served. The handler task owns the pipe and its
                    // cleanup.
                    _ = Task.Run(async () => await HandleClientAsync(clientPipe, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ioex)
                {
                    // Covers pipe-level failures such as all instances being busy. The pause here
                    // is shorter than the one used for other errors.
                    _logger.LogDebug("IPC pipe connection closed: {Message}", ioex.Message);
                    pipeServer?.Dispose();
                    await Task.Delay(500, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Any other failure is logged as an error, and the loop waits one second
                    // before retrying.
                    _logger.LogError(ex, "Error in IPC listener");
                    pipeServer?.Dispose();
                    await Task.Delay(1000, cancellationToken);
                }
                finally
                {
                    pipeServer = null;
                }
            }
        }

        /// <summary>
        /// Handle communication with connected UI client
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            // Writes exactly one response line for each line that parses with a non-empty Command.
            // Blank lines, malformed JSON and lines without a Command get no reply, and the
            // connection stays open for further lines.
            try
            {
                // leaveOpen stops the reader and writer from closing the pipe when they are
                // disposed; the finally block disposes the pipe once. A bufferSize of -1 selects
                // the default buffer size.
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
                // Encodes as UTF-8 without a byte order mark, so the first line the client reads
                // starts directly with JSON. AutoFlush sends each response as soon as it is
                // written.
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };

                _logger.LogDebug("Handling IPC client communication on pipe: {PipeName}", PipeName);

                string? line;
                // Cancellation and connection state are only checked between lines, because
                // ReadLineAsync is not given the token. ReadLineAsync returns null when the client
                // closes its end, which ends the loop.
                while (!cancellationToken.IsCancellationRequested &&
                       pipe.IsConnected &&
                       (line = await reader.ReadLineAsync()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    try
                    {
                        _logger.LogDebug("Received raw IPC message: {Line}", line);

                        // Parse command manually to handle JsonElement in Parameters
                        var jsonDoc = JsonSerializer.Deserialize<JsonElement>(line);
                        var command = new IpcCommand();
                        
                        if (jsonDoc.TryGetProperty("Command", out var cmdProp))
                            command.Command = cmdProp.GetString() ?? string.Empty;
                        
                        if (jsonDoc.TryGetProperty("Level", out var levelProp))
                            command.Level = levelProp.GetString();
                        
                        if (jsonDoc.TryGetProperty("Parameters", out var paramsProp))
                        {
                            // A Parameters value that is not a JSON object makes EnumerateObject
                            // throw. If a key appears twice, the later value overwrites the
                            // earlier one.
                            command.Parameters = new Dictionary<string, object>();
                            foreach (var prop in paramsProp.EnumerateObject())
                            {
                                // Store as JsonElement - will handle conversion in ProcessCommand
                                command.Parameters[prop.Name] = prop.Value;
                            }
                            _logger.LogDebug("Parsed Parameters: {Count} items", command.Parameters.Count);
                        }

                        if (!string.IsNullOrEmpty(command.Command))
                        {
                            _logger.LogInformation("Received IPC command: {Command}", command.Command);
                            CommandReceived?.Invoke(this, command);

                            // Process command synchronously to ensure response is sent
                            var response = ProcessCommand(command, _service);
                            var responseJson = JsonSerializer.Serialize(response);
                            lock (pipe) // one writer at a time: threat notifications go to this pipe too
                            {
                                writer.WriteLine(responseJson);
                            }
                            _logger.LogInformation("Sent IPC response for command: {Command}, Response length: {Length}", 
                                command.Command, responseJson.Length);
                        }
                        else
                        {
                            // Reached for valid JSON whose Command is missing, empty or null. No
                            // response line is written for it.
                            _logger.LogWarning("Failed to parse IPC command from line: {Line}", line);
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        // Malformed JSON is only logged. The loop continues with the next line.
                        _logger.LogWarning(jsonEx, "Failed to parse IPC command: {Line}", line);
                    }
                    catch (IOException ioEx)
                    {
                        _logger.LogDebug("IPC pipe disconnected during command processing: {Message}", ioEx.Message);
                        // A pipe failure while writing means the client is gone, so the loop stops
                        // instead of reading further lines.
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Unexpected error processing IPC command: {Line}", line);
                    }
                }
            }
            catch (IOException ioEx)
            {
                _logger.LogDebug("IPC client disconnected: {Message}", ioEx.Message);
            }
            catch (ObjectDisposedException)
            {
                _logger.LogDebug("IPC pipe was disposed");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error handling IPC client");
            }
            finally
            {
                // Remove from connected clients list
                try
                {
                    // This cleanup runs however the loop ended. Removal takes _clientsLock so it
                    // cannot overlap the notification snapshot, and the empty catch swallows any
                    // error from removing or disposing the pipe.
                    lock (_clientsLock)
                    {
                        _connectedClients.Remove(pipe);
                    }
                    pipe.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Process IPC command from UI
        /// </summary>
        private IpcResponse ProcessCommand(IpcCommand command, DravonixSecurityWindowsService? service = null)
        {
            // Command names are matched exactly and case-sensitively, so a name such as "ping"
            // gets an error response rather than an exception. Status and process-list queries
            // always report ok, using the service's data or fallbacks when no service is set.
            return command.Command switch
            {
                "GetSecurityStatus" => new IpcResponse { Status = "ok", Data = GetSecurityStatus(service) },
                "GetProtectedProcesses" => new IpcResponse { Status = "ok", Data = GetProtectedProcesses(service) },
                "SetSecurityLevel" => HandleSetSecurityLevel(command),
                "BlockThreat" => HandleBlockThreat(command, service),
                "AllowThreat" => HandleAllowThreat(command, service),
                "Ping" => new IpcResponse { Status = "ok", Message = "Pong" },
                _ => new IpcResponse { Status = "error", Message = "Unknown command" }
            };
        }

        /// <summary>
        /// Reads ProcessId from Parameters and asks the service's _threatResponse to handle that
        /// process with shouldBlock true. Values parsed from the pipe are JsonElements, so
        /// {"ProcessId":4312} gives 4312. A JSON string such as "4312", a null or a fraction makes
        /// GetInt32 throw, and the catch returns the exception text as an error. A missing, zero or
        /// negative id, or a missing service, returns "Invalid parameters". Status stays ok even
        /// when the call returns false; only the Message changes.
        /// </summary>
        private IpcResponse HandleBlockThreat(IpcCommand command, DravonixSecurityWindowsService? service)
        {
            try
            {
                int processId = 0;
                if (command.Parameters != null && command.Parameters.TryGetValue("ProcessId", out var pidObj))
                {
                    // Handle JsonElement or other types
                    if (pidObj is System.Text.Json.JsonElement jsonEl)
                        processId = jsonEl.GetInt32();
                    else if (pidObj is int intVal)
                        processId = intVal;
                    else if (int.TryParse(pidObj.ToString(), out int parsed))
                        processId = parsed;
                }
                
                if (processId > 0 && service?._threatResponse != null)
                {
                    bool success = service._threatResponse.HandleThreatResponse(processId, shouldBlock: true);
                    return new IpcResponse { Status = "ok", Message = success ? "Process terminated" : "Failed to terminate" };
                }
                
                return new IpcResponse { Status = "error", Message = "Invalid parameters" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling BlockThreat command");
                return new IpcResponse { Status = "error", Message = ex.Message };
            }
        }

        /// <summary>
        /// Uses the same ProcessId extraction and checks as HandleBlockThreat but passes
        /// shouldBlock false. It also logs the parameter keys received and whether the service and
        /// its _threatResponse are present, which shows why a request was rejected.
        /// </summary>
        private IpcResponse HandleAllowThreat(IpcCommand command, DravonixSecurityWindowsService? service)
        {
            try
            {
                _logger.LogInformation("HandleAllowThreat: Received command with parameters: {Params}", 
                    command.Parameters != null ? string.Join(", ", command.Parameters.Keys) : "null");
                
                int processId = 0;
                if (command.Parameters != null && command.Parameters.TryGetValue("ProcessId", out var pidObj))
                {
                    // Handle JsonElement or other types
                    if (pidObj is System.Text.Json.JsonElement jsonEl)
                        processId = jsonEl.GetInt32();
                    else if (pidObj is int intVal)
                        processId = intVal;
                    else if (int.TryParse(pidObj.ToString(), out int parsed))
                        processId = parsed;
                }
                
                _logger.LogInformation("HandleAllowThreat: ProcessId={ProcessId}, Service={Service}, ThreatResponse={ThreatResponse}", 
                    processId, service != null, service?._threatResponse != null);
                
                if (processId > 0 && service?._threatResponse != null)
                {
                    bool result = service._threatResponse.HandleThreatResponse(processId, shouldBlock: false);
                    _logger.LogInformation("HandleAllowThreat: Result={Result}", result);
                    return new IpcResponse { Status = "ok", Message = result ? "Threat allowed" : "Failed to allow" };
                }
                
                // For example, {"Command":"AllowThreat","Parameters":{"ProcessId":0}} ends here
                // with the warning and an error response.
                _logger.LogWarning("HandleAllowThreat: Invalid parameters - ProcessId={ProcessId}", processId);
                return new IpcResponse { Status = "error", Message = "Invalid parameters" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling AllowThreat command");
                return new IpcResponse { Status = "error", Message = ex.Message };
            }
        }

        private IpcResponse HandleSetSecurityLevel(IpcCommand command)
        {
            return new IpcResponse { Status = "ok", Message = "Security level updated" };
        }

        /// <summary>
        /// Without a service, the reply is a fixed anonymous object. Its ProtectedProcesses field
        /// is the count of all processes visible at call time, ThreatsBlocked is 0, and LastThreat
        /// is DateTime.MinValue.
        /// </summary>
        private object GetSecurityStatus(DravonixSecurityWindowsService? service)
        {
            if (service != null)
            {
                return service.GetSecurityStatus();
            }

            // Fallback if service not available
            return new
            {
                Status = "Active",
                ProtectedProcesses = System.Diagnostics.Process.GetProcesses().Length,
                ThreatsBlocked = 0,
                LastThreat = DateTime.MinValue,
                SecurityLevel = "NORMAL"
            };
        }

        /// <summary>
        /// Returns the service's list as it is. With no service, it returns an empty list, which
        /// serializes as an empty JSON array.
        /// </summary>
        private object GetProtectedProcesses(DravonixSecurityWindowsService? service)
        {
            if (service != null)
            {
                var processes = service.GetProtectedProcesses();
                _logger.LogInformation("GetProtectedProcesses: Returning {Count} processes", processes.Count);
                return processes;
            }

            _logger.LogWarning("GetProtectedProcesses: Service is null, returning empty list");
            return new List<Models.ProcessInfo>();
        }

        /// <summary>
        /// Send threat notification to all connected UI clients
        /// </summary>
        public async Task SendThreatNotificationAsync(Models.ThreatEvent threat)
        {
            // Unlike command responses, which carry Status, Message and Data, this line carries a
            // Type of "ThreatDetected" together with the threat's fields. The enum values are sent
            // as their names through ToString.
            var message = JsonSerializer.Serialize(new
            {
                Type = "ThreatDetected",
                Timestamp = threat.Timestamp,
                ThreatType = threat.Type.ToString(),
                Severity = threat.Severity.ToString(),
                ProcessId = threat.ProcessId,
                ProcessName = threat.ProcessName,
                Description = threat.Description,
                Details = threat.Details,
                Blocked = threat.Blocked
            });

            // Send to all connected clients
            var disconnectedClients = new List<NamedPipeServerStream>();
            List<NamedPipeServerStream> clients;
            lock (_clientsLock)
            {
                // The list is copied under the lock so the writes below run without holding
                // _clientsLock. A slow client therefore does not hold up connections being added
                // or removed.
                clients = new List<NamedPipeServerStream>(_connectedClients);
            }

            foreach (var client in clients)
            {
                try
                {
                    // Disconnected clients are only collected here. They are removed from the
                    // shared list after the loop, in a single locked pass.
                    if (client.IsConnected)
                    {
                        // A new writer is created for each send over the same pipe, and leaveOpen
                        // keeps its disposal from closing the pipe. Locking on the pipe object
                        // matches the response write in HandleClientAsync, so each line reaches
                        // the client whole.
                        using var writer = new StreamWriter(client, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
                        lock (client)
                        {
                            writer.WriteLine(message);
                        }
                        _logger.LogDebug("Threat notification sent to UI client");
                    }
                    else
                    {
                        disconnectedClients.Add(client);
                    }
                }
                catch (IOException)
                {
                    disconnectedClients.Add(client);
                }
                catch (ObjectDisposedException)
                {
                    disconnectedClients.Add(client);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to send threat notification to UI client");
                    // Any failure counts as a lost client. The client is dropped from the list and
                    // disposed below.
                    disconnectedClients.Add(client);
                }
            }

            // Remove disconnected clients
            if (disconnectedClients.Count > 0)
            {
                // Removal and disposal happen in one lock acquisition. The client's own handler
                // may dispose the same pipe again in its finally block, where errors are
                // swallowed.
                lock (_clientsLock)
                {
                    foreach (var client in disconnectedClients)
                    {
                        _connectedClients.Remove(client);
                        try { client.Dispose(); } catch { }
                    }
                }
            }

            // Also try to send via BravaTro
            try
            {
                // The second pipe is opened one way and afresh for each notification. ConnectAsync
                // waits up to 5000 ms and throws TimeoutException if no server is listening, and
                // that is only logged at debug level. This is the method's only await, so
                // everything before it runs synchronously on the caller's thread.
                using var client = new NamedPipeClientStream(".", "BravaTroPipe", PipeDirection.Out);
                await client.ConnectAsync(5000);

                using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(message);
                _logger.LogDebug("Threat notification sent to BravaTro");
            }
            catch (TimeoutException)
            {
                // UI not running or not connected - this is fine
                _logger.LogDebug("BravaTro not available for threat notification");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to send threat notification to BravaTro");
            }
        }

        /// <summary>
        /// A second call returns immediately. Setting _isDisposed stops the listen loop at its next
        /// check, and each tracked client pipe is disposed. Entries stay in the list until each
        /// handler's cleanup removes them.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _pipeServer?.Dispose();
            lock (_clientsLock)
            {
                foreach (var client in _connectedClients.ToList())
                {
                    client.Dispose();
                }
            }
        }
    }
}
