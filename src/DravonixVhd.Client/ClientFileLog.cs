namespace DravonixVhd.Client;

/// <summary>Append-only text log (one file per day), written from UI and background threads.</summary>
internal static class ClientFileLog
{
    private static readonly object Sync = new();
    private static string _directory = "";

    /// <param name="directory">Empty: <c>logs</c> next to the exe.</param>
    public static void Initialize(string? directory)
    {
        lock (Sync)
        {
            _directory = string.IsNullOrWhiteSpace(directory)
                ? Path.Combine(AppContext.BaseDirectory, "logs")
                : directory!;
        }
    }

    public static void Write(string line)
    {
        lock (Sync)
        {
            try
            {
                if (_directory.Length == 0)
                    _directory = Path.Combine(AppContext.BaseDirectory, "logs");
                Directory.CreateDirectory(_directory);
                File.AppendAllText(
                    Path.Combine(_directory, $"DravonixVhd.Client_{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
