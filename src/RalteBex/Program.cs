/*
 * Starts a generic host that runs as the Windows service "RalteBex" and hosts the security
 * background service. Logs go to the console, to the Event Log on Windows, and to a fixed file, at
 * Information level and above. FileLoggerProvider gives every category its own FileLogger on the
 * same path, and all of them serialize their writes through one static lock.
 */
using System;
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using RalteBex;

namespace RalteBex
{
    public class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _logFilePath;
        
        public FileLoggerProvider(string logFilePath)
        {
            _logFilePath = logFilePath;
        }
        
        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(categoryName, _logFilePath);
        }
        
        public void Dispose()
        {
        }
    }
    
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Static so that every FileLogger instance, whatever its category, shares one lock and
        /// whole lines do not interleave within the process.
        /// </summary>
        private static readonly object _fileLock = new object();
        private readonly string _categoryName;
        private readonly string _logFilePath;
        
        public FileLogger(string categoryName, string logFilePath)
        {
            _categoryName = categoryName;
            _logFilePath = logFilePath;
        }
        
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }
        
        public bool IsEnabled(LogLevel logLevel)
        {
            // Returning true is enough here, because the logging framework applies SetMinimumLevel
            // filtering before it calls Log.
            return true;
        }
        
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            try
            {
                var message = formatter(state, exception);
                // Uses local time with milliseconds, for example "[2000-01-01 12:00:00.123]
                // [Information] [RalteBex.Program] text".
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{logLevel}] [{_categoryName}] {message}";
                
                if (exception != null)
                {
                    logMessage += $"\n{exception}";
                }
                
                // Each entry opens, appends to and closes the file. Any failure is swallowed by
                // the empty catch, so logging never throws to its caller.
                lock (_fileLock)
                File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
    
    public class Program
    {
        public static void Main(string[] args)
        {
            var logFilePath = @"C:\Dravonix\Logs\RalteBex.log";
            var logDirectory = Path.GetDirectoryName(logFilePath);
            // Created before the host starts, because File.AppendAllText does not create missing
            // directories.
            if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "RalteBex";
                })
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    logging.AddConsole();
                    if (OperatingSystem.IsWindows()) logging.AddEventLog();
                    logging.AddProvider(new FileLoggerProvider(logFilePath));
                    logging.SetMinimumLevel(LogLevel.Information);
                })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<DravonixSecurityWindowsService>();
                })
                .Build();

            host.Run();
        }
    }
}
