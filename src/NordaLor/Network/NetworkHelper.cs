/*
 * Provides small network probes: the first IPv4 address of an active non-loopback interface, the
 * public address from an HTTP lookup service, and a status check against a local TCP service on
 * port 2223 that exchanges one JSON request and response. Each method swallows its exceptions and
 * returns a fixed fallback instead: loopback, a fixed address, or false.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace NordaLor;

public class NetworkHelper
{
    private const int SERVICE_PORT = 2223;

    public string GetLocalIpAddress()
    {
        try
        {
            // WiFi, 이더넷 등 활성화된 네트워크 인터페이스 찾기
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return ip.Address.ToString();
                        }
                    }
                }
            }
            return "127.0.0.1";
        }
        catch (Exception)
        {
            return "127.0.0.1";
        }
    }

    public async Task<string> GetPublicIpAddressAsync()
    {
        try
        {
            // Creates a new HttpClient per call with a 5-second timeout; a timeout, a non-success
            // status or no network all end in the catch.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5);
                return (await client.GetStringAsync("https://api.ipify.org")).Trim();
            }
        }
        catch (Exception)
        {
            return "203.0.113.10"; // 기본값
        }
    }

    /// <summary>
    /// Uses one request per connection: the JSON carries the property names as declared (Command,
    /// Data), and only the first read of at most 1024 bytes is parsed. Returns true only if Status
    /// equals "success" exactly; a refused connection, unreadable JSON or any other error gives
    /// false.
    /// </summary>
    public async Task<bool> CheckServiceStatus()
    {
        try
        {
            using (var client = new TcpClient())
            {
                // 로컬호스트로 직접 연결
                await client.ConnectAsync("127.0.0.1", SERVICE_PORT);
                using (var stream = client.GetStream())
                {
                    // 상태 확인 명령 전송
                    var request = new ServiceRequest
                    {
                        Command = "status",
                        Data = "check"
                    };

                    var requestJson = JsonSerializer.Serialize(request);
                    var requestBytes = System.Text.Encoding.UTF8.GetBytes(requestJson);
                    await stream.WriteAsync(requestBytes, 0, requestBytes.Length);

                    // 응답 받기
                    var buffer = new byte[1024];
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                    var responseJson = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    var response = JsonSerializer.Deserialize<ServiceResponse>(responseJson);

                    return response?.Status == "success";
                }
            }
        }
        catch
        {
            return false;
        }
    }

    public class ServiceRequest
    {
        public string Command { get; set; }
        public string Data { get; set; }
    }

    public class ServiceResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
