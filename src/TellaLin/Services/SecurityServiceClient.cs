/*
 * Talks to the local security service over the RalteBexPipe named pipe using newline-delimited
 * JSON: each request is one serialized object on its own line, and each incoming line is parsed
 * and turned into one of three events. ConnectAsync opens the pipe and starts a background receive
 * loop; ReceiveMessagesAsync reads lines until the pipe closes or the client is disposed and hands
 * each one to ProcessMessageAsync, which picks threat, process list or status handling from the
 * message's shape. The request methods reconnect on demand before writing. Failures are swallowed,
 * so callers learn of connection state only through IsConnected and of replies only through the
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using TellaLin.Models;

namespace TellaLin.Services;

/// <summary>
/// Dravonix Security Service와 통신하는 클라이언트
/// </summary>
public class SecurityServiceClient : IDisposable
{
    private const string PipeName = "RalteBexPipe";
    private NamedPipeClientStream? _pipeClient;
    private bool _isDisposed;
    private readonly object _connectionLock = new object();
    /// <summary>
    /// Allows one connect attempt at a time; a second caller does not queue behind it but returns
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _connectSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// These events are raised on the receive-loop thread, so handlers that touch UI controls must
    /// marshal to the UI thread.
    /// </summary>
    public event EventHandler<ThreatEvent>? ThreatDetected;
    public event EventHandler<SecurityStatus>? StatusUpdated;

    /// <summary>
    /// Carries the process list from an ok reply whose Data is a JSON array; parse failures still
    /// raise it, with an empty list.
    /// </summary>
    public event EventHandler<List<ProcessInfo>>? ProtectedProcessesReceived;

    /// <summary>
    /// Opens the pipe with a 5-second timeout and, on success, starts one receive loop for the new
    /// pipe. It does nothing if the pipe is already connected or if another attempt holds the
    /// semaphore.
    /// </summary>
    public async Task ConnectAsync()
    {
        // WaitAsync(0) tests the semaphore without waiting: false means another attempt is
        // running, so this call returns at once and the caller sees whatever state that attempt
        // leaves behind.
        if (!await _connectSemaphore.WaitAsync(0))
        {
            return; // 다른 연결 시도가 진행 중
        }

        try
        {
            // A live pipe is kept as it is, so no second receive loop is started on top of the
            // running one.
            if (_pipeClient != null && _pipeClient.IsConnected)
            {
                return;
            }

            // A disconnected pipe left by an earlier attempt is disposed before a fresh one
            // replaces it.
            _pipeClient?.Dispose();
            _pipeClient = new NamedPipeClientStream(".", PipeName, 
                PipeDirection.InOut, 
                PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Impersonation);

            // Throws TimeoutException after 5000 ms if no server accepts; the catch below swallows
            // it, leaving _pipeClient non-null but not connected.
            await _pipeClient.ConnectAsync(5000);

            // 메시지 수신 루프 시작
            _ = Task.Run(ReceiveMessagesAsync);
        }
        catch (Exception)
        {
            // 연결 실패는 조용히 무시 (서비스가 아직 시작되지 않았을 수 있음)
        }
        finally
        {
            // Released in finally so a failed or timed-out attempt does not block every later
            // connect.
            _connectSemaphore.Release();
        }
    }

    /// <summary>
    /// Reads one JSON message per line until end of stream, disconnect or disposal. A bad line is
    /// skipped on its own, so one malformed message does not end the loop. An IOException from a
    /// broken pipe ends the loop quietly and nothing here restarts it; the next request call finds
    /// the pipe disconnected, reconnects and starts a new loop.
    /// </summary>
    private async Task ReceiveMessagesAsync()
    {
        if (_pipeClient == null || !_pipeClient.IsConnected)
        {
            return;
        }

        try
        {
            // leaveOpen keeps the pipe open when the reader is disposed at loop end, and BOM
            // detection consumes a leading byte order mark instead of passing it to the JSON
            // parser.
            using var reader = new StreamReader(_pipeClient, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);

            string? line;
            // Disposal and connection state are rechecked before each read; ReadLineAsync
            // returning null means the server closed its end.
            while (!_isDisposed && _pipeClient.IsConnected && (line = await reader.ReadLineAsync()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue; // 빈 줄은 건너뜀
                }

                try
                {
                    // Parsing into a JsonElement first lets ProcessMessageAsync inspect the shape
                    // before choosing a target type.
                    var message = JsonSerializer.Deserialize<JsonElement>(line);
                    await ProcessMessageAsync(message);
                }
                catch (JsonException)
                {
                    // JSON 파싱 실패는 조용히 무시
                    continue;
                }
                catch (Exception)
                {
                    // 메시지 처리 실패는 조용히 무시하고 계속 진행
                    continue;
                }
            }
        }
        catch (IOException)
        {
            // 파이프 연결이 끊어진 경우 (정상적인 종료)
        }
        catch (Exception)
        {
            // 기타 예외는 조용히 무시
        }
    }

    /// <summary>
    /// Dispatches one message by its shape. A message with a Type property is handled only as a
    /// threat, and only when Type equals ThreatDetected; any other Type value is dropped without
    /// Status being checked. Otherwise a message whose Status is exactly ok and that has a Data
    /// property is routed by Data's kind: an array becomes the protected process list, and an
    /// object with a Status or ProtectedProcesses key becomes a SecurityStatus. Everything else is
    /// ignored. The work is synchronous and a completed task is returned.
    /// </summary>
    private Task ProcessMessageAsync(JsonElement message)
    {
        // 서비스에서 오는 메시지 형식에 맞게 파싱
        // 응답은 { Status, Data } 형식
        // ThreatEvent는 { Command: "ThreatDetected", ThreatType, Severity, ... } 형식
        
        try
        {
            if (message.TryGetProperty("Type", out var cmd))
            {
                // 위협 이벤트
                if (cmd.GetString() == "ThreatDetected")
                {
                    try
                    {
                        // Each missing field falls back to a default: ThreatType to Unknown,
                        // Severity to Low, ProcessId to 0, strings to empty and Blocked to false.
                        // Enum names are matched case-sensitively, so a severity of high also
                        // gives Low. For example Type ThreatDetected, ThreatType DllInjection,
                        // Severity High, ProcessId 42 yields a DllInjection/High event for PID 42
                        // stamped now. A present field of the wrong JSON kind throws, and the
                        // catch below drops the whole event.
                        var threat = new ThreatEvent
                        {
                            Timestamp = message.TryGetProperty("Timestamp", out var ts) ? ts.GetDateTime() : DateTime.Now,
                            Type = message.TryGetProperty("ThreatType", out var tt) && Enum.TryParse<ThreatType>(tt.GetString(), out var threatType) ? threatType : ThreatType.Unknown,
                            Severity = message.TryGetProperty("Severity", out var sev) && Enum.TryParse<ThreatSeverity>(sev.GetString(), out var severity) ? severity : ThreatSeverity.Low,
                            ProcessId = message.TryGetProperty("ProcessId", out var pid) ? pid.GetInt32() : 0,
                            ProcessName = message.TryGetProperty("ProcessName", out var pname) ? pname.GetString() ?? string.Empty : string.Empty,
                            Description = message.TryGetProperty("Description", out var desc) ? desc.GetString() ?? string.Empty : string.Empty,
                            Details = message.TryGetProperty("Details", out var details) ? details.GetString() ?? string.Empty : string.Empty,
                            Blocked = message.TryGetProperty("Blocked", out var blocked) && blocked.GetBoolean()
                        };
                        // Invoked synchronously on the receive thread, so a slow handler delays
                        // reading the next line.
                        ThreatDetected?.Invoke(this, threat);
                    }
                    catch (Exception)
                    {
                        // 위협 이벤트 파싱 실패는 조용히 무시
                    }
                }
            }
            else if (message.TryGetProperty("Status", out var statusProp) && statusProp.GetString() == "ok")
            {
                // 서비스 응답 (성공)
                if (message.TryGetProperty("Data", out var dataProp))
                {
                    
                    // 리스트인지 먼저 확인 (보호중인 프로세스)
                    if (dataProp.ValueKind == JsonValueKind.Array)
                    {
                        try
                        {
                            try
                            {
                                // Default System.Text.Json options match property names
                                // case-sensitively, so fields such as ProcessId and ProcessName
                                // must arrive in this exact casing or they keep their defaults.
                                var processes = JsonSerializer.Deserialize<List<ProcessInfo>>(dataProp.GetRawText());
                                if (processes != null)
                                {
                                    ProtectedProcessesReceived?.Invoke(this, processes);
                                }
                                else
                                {
                                    // Subscribers always get a non-null list, so an empty or
                                    // unreadable reply still refreshes the display.
                                    ProtectedProcessesReceived?.Invoke(this, new List<ProcessInfo>());
                                }
                            }
                            catch (Exception)
                            {
                                // JSON 파싱 실패 시 빈 리스트 전달
                                dataProp.GetRawText(); // 디버그용
                                ProtectedProcessesReceived?.Invoke(this, new List<ProcessInfo>());
                            }
                        }
                        catch (Exception)
                        {
                            // 완전히 실패 시 빈 리스트 전달
                            ProtectedProcessesReceived?.Invoke(this, new List<ProcessInfo>());
                        }
                    }
                    // 딕셔너리인지 확인 (상태 정보)
                    else if (dataProp.ValueKind == JsonValueKind.Object)
                    {
                        // 상태 업데이트
                        if (dataProp.TryGetProperty("Status", out _) || dataProp.TryGetProperty("ProtectedProcesses", out _))
                        {
                            try
                            {
                                // Only keys present in Data replace the SecurityStatus defaults;
                                // for example, Status stays Unknown if only ProtectedProcesses is
                                // sent.
                                var status = JsonSerializer.Deserialize<SecurityStatus>(dataProp.GetRawText());
                                if (status != null)
                                {
                                    StatusUpdated?.Invoke(this, status);
                                }
                            }
                            catch (Exception)
                            {
                                // 파싱 실패는 조용히 무시
                            }
                        }
                    }
                    else
                    {
                        dataProp.GetRawText(); // 디버그용
                    }
                }
            }
        }
        catch (Exception)
        {
            // 메시지 처리 실패는 조용히 무시
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends one GetSecurityStatus line; the reply arrives later through StatusUpdated, not as a
    /// return value. If the pipe is down it tries one reconnect and quietly gives up if that fails
    /// or another connect is already running.
    /// </summary>
    public async Task RequestStatusAsync()
    {
        try
        {
            // 연결 상태 확인 및 재연결
            if (_pipeClient == null || !_pipeClient.IsConnected)
            {
                await ConnectAsync();
                if (_pipeClient == null || !_pipeClient.IsConnected)
                {
                    return;
                }
            }

            // A new writer is made per request with leaveOpen, so disposing it at method end does
            // not close the shared pipe. AutoFlush sends the line at once, and the BOM-less
            // encoding matters because on an unseekable pipe each new writer with a BOM-emitting
            // encoding would put a byte order mark in front of its line.
            using var writer = new StreamWriter(_pipeClient, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Serialize(new { Command = "GetSecurityStatus" });
            await writer.WriteLineAsync(request);
        }
        catch (Exception)
        {
            // 요청 전송 실패는 조용히 무시
        }
    }

    /// <summary>
    /// Follows the same reconnect-then-write steps as RequestStatusAsync; the reply comes back
    /// through ProtectedProcessesReceived.
    /// </summary>
    public async Task RequestProtectedProcessesAsync()
    {
        try
        {
            // 연결 상태 확인 및 재연결
            if (_pipeClient == null || !_pipeClient.IsConnected)
            {
                await ConnectAsync();
                if (_pipeClient == null || !_pipeClient.IsConnected)
                {
                    return;
                }
            }

            using var writer = new StreamWriter(_pipeClient, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Serialize(new { Command = "GetProtectedProcesses" });
            await writer.WriteLineAsync(request);
        }
        catch (Exception)
        {
            // 요청 전송 실패는 조용히 무시
        }
    }

    /// <summary>
    /// shouldBlock picks the command, BlockThreat for true and AllowThreat for false, with the PID
    /// nested under Parameters; for PID 42 and true the line is Command BlockThreat with Parameters
    /// ProcessId 42. No reply is awaited.
    /// </summary>
    public async Task SendThreatResponseAsync(int processId, bool shouldBlock)
    {
        try
        {
            // 연결 상태 확인 및 재연결
            if (_pipeClient == null || !_pipeClient.IsConnected)
            {
                await ConnectAsync();
                if (_pipeClient == null || !_pipeClient.IsConnected)
                {
                    return;
                }
            }

            using var writer = new StreamWriter(_pipeClient, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Serialize(new { 
                Command = shouldBlock ? "BlockThreat" : "AllowThreat", 
                Parameters = new { ProcessId = processId }
            });
            await writer.WriteLineAsync(request);
        }
        catch (Exception)
        {
            // 요청 전송 실패는 조용히 무시
        }
    }

    /// <summary>
    /// Reports only the pipe's current state; a true result can go stale as soon as the server
    /// disconnects.
    /// </summary>
    public bool IsConnected()
    {
        lock (_connectionLock)
        {
            return _pipeClient != null && _pipeClient.IsConnected;
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Setting the flag also makes the receive loop exit at its next condition check.
        _isDisposed = true;
        _pipeClient?.Dispose();
    }
}
