using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BravaTro;

public class Program
{
    public static void Main(string[] args)
    {
        var logFilePath = @"C:\Dravonix\Logs\BravaTro.log";
        // File.AppendAllText does not create directories, so the log folder must exist before the
        // first write.
        var logDirectory = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
        {
            Directory.CreateDirectory(logDirectory);
        }

        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                options.ServiceName = "BravaTro";
            })
            .ConfigureLogging(logging =>
            {
                // Removes the providers CreateDefaultBuilder adds, leaving only console and file
                // output.
                logging.ClearProviders();
                logging.AddConsole();
                logging.AddProvider(new FileLoggerProvider(logFilePath));
                logging.SetMinimumLevel(LogLevel.Information);
            })
            .ConfigureServices(services =>
            {
                services.AddSingleton<WifiDirectServiceManager>();
                services.AddHostedService<BravaTroService>();
            })
            .Build();

        host.Run();
    }
}

public class FileLoggerProvider(string logFilePath) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, logFilePath);

    public void Dispose()
    {
    }
}

public class FileLogger(string categoryName, string logFilePath) : ILogger
{
    /// <summary>
    /// Static, so loggers of every category share one lock and their appends to the single file do
    /// not interleave.
    /// </summary>
    private static readonly object WriteLock = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{logLevel}] [{categoryName}] {formatter(state, exception)}";
        if (exception != null)
        {
            logMessage += Environment.NewLine + exception;
        }

        lock (WriteLock)
        {
            try
            {
                // The file is opened and closed per message, which is why Dispose has nothing to
                // release. Write errors are swallowed so logging never throws into the caller.
                File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
