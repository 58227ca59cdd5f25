/*
 * Sends one-way commands to a second local service over the NordaLorGuiPipe named pipe; it only
 * writes and never reads replies. ConnectAsync has to succeed before SendCommandAsync does
 * anything, because a send on an absent or disconnected pipe returns silently. Neither method
 * reports failure to its caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TellaLin.Services;

/// <summary>
/// 기존 Dravonix 서비스와 통신
/// </summary>
public class DravonixServiceClient : IDisposable
{
    private const string PipeName = "NordaLorGuiPipe";
    private NamedPipeClientStream? _pipeClient;
    private bool _isDisposed;

    public async Task ConnectAsync()
    {
        try
        {
            _pipeClient = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            
            // Waits up to 5000 ms; a timeout or other error is swallowed and leaves an unconnected
            // pipe in place.
            await _pipeClient.ConnectAsync(5000);
        }
        catch
        {
            // 연결 실패는 무시
        }
    }

    public async Task SendCommandAsync(string command)
    {
        try
        {
            if (_pipeClient == null || !_pipeClient.IsConnected)
                return;

            using var writer = new StreamWriter(_pipeClient, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
            // Each command goes out as a single-property JSON object on one line, with AutoFlush
            // pushing it out at once.
            var message = JsonSerializer.Serialize(new { Command = command });
            await writer.WriteLineAsync(message);
        }
        catch
        {
            // 전송 실패는 무시
        }
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        _pipeClient?.Dispose();
    }
}
