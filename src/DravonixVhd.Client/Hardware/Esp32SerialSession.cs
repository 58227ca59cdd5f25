using System.IO.Ports;

namespace DravonixVhd.Client.Hardware;

/// <summary>ESP32 key device on a serial port: <c>0x01</c> + 32-byte challenge in, 32-byte HMAC-SHA256 out.</summary>
public sealed class Esp32SerialSession : IDisposable
{
    private const byte HmacChallengeCommand = 0x01;
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;

    public Esp32SerialSession(string portName, int baudRate)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    /// <summary>Opens the port afresh (a handle left open by a failed attempt may belong to a device since unplugged).</summary>
    public void Open()
    {
        ClosePort();
        _port = new SerialPort(_portName, _baudRate) { ReadTimeout = 5000, WriteTimeout = 5000 };
        _port.Open();
        _port.DiscardInBuffer();
    }

    public Task<byte[]> ChallengeHmacAsync(byte[] challenge32, CancellationToken ct)
    {
        if (challenge32.Length != 32)
            throw new ArgumentException("Challenge must be 32 bytes.", nameof(challenge32));
        var port = _port ?? throw new InvalidOperationException("ESP32 serial port is not open.");

        return Task.Run(() =>
        {
            var request = new byte[33];
            request[0] = HmacChallengeCommand;
            challenge32.CopyTo(request, 1);
            port.Write(request, 0, request.Length);

            var response = new byte[32];
            var read = 0;
            while (read < response.Length)
            {
                ct.ThrowIfCancellationRequested();
                read += port.Read(response, read, response.Length - read);
            }

            return response;
        }, ct);
    }

    public void ClosePort()
    {
        _port?.Dispose();
        _port = null;
    }

    public void Dispose() => ClosePort();
}
