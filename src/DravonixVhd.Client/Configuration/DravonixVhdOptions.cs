namespace DravonixVhd.Client.Configuration;

/// <summary>Section <c>DravonixVhd</c> of appsettings.json next to the exe.</summary>
public sealed class DravonixVhdOptions
{
    public string VhdPath { get; set; } = @"C:\DravonixVhd\secure.vhd";

    public string DriveLetter { get; set; } = "F";

    public string Esp32SerialPort { get; set; } = "COM5";

    public int Esp32BaudRate { get; set; } = 115200;

    public string MasterKeyFile { get; set; } = @"C:\ProgramData\DravonixVhd\master.key";

    public int AutoLockIdleMinutes { get; set; } = 10;

    /// <summary>Empty: <c>logs</c> next to the exe.</summary>
    public string LogDirectory { get; set; } = "";
}
