/*
 * Writes timestamped INFO and ERROR lines to a per-day file in the app's Logs folder, one file per
 * day.
 */
using Microsoft.Maui.Storage;
using ValbeTo.Shared.Common;
using System;
using System.IO;

namespace ValbeTo.Common;

public class Logger : ILogger
{
    /// <summary>
    /// The lock is static, so writes from all Logger instances take turns.
    /// </summary>
    private static readonly object _lock = new();
    private readonly string _logFilePath;

    public Logger()
    {
        // Use app data directory for better permissions on macOS
        string logsDir = AppDataPaths.GetDirectoryPath("Logs");
        if (!Directory.Exists(logsDir))
        {
            Directory.CreateDirectory(logsDir);
        }

        // Create log file with date
        string logFileName = $"ValbeTo_{DateTime.Now:yyyy-MM-dd}.log";
        // The file name is fixed when the object is built. A logger that lives past midnight keeps
        // writing to the earlier day's file.
        _logFilePath = Path.Combine(logsDir, logFileName);

        // Write initial log entry
        WriteToFile($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO: Logger initialized, log path: {_logFilePath}");
    }

    public string LogFilePath => _logFilePath;

    public void Log(string message)
    {
        WriteToFile($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO: {message}");
    }

    public void LogError(string message)
    {
        WriteToFile($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR: {message}");
    }

    /// <summary>
    /// Debug messages are dropped.
    /// </summary>
    public void LogDebug(string message)
    {
    }

    private void WriteToFile(string message)
    {
        try
        {
            lock (_lock)
            {
                // Each line opens, appends to and closes the file. Errors while writing are
                // swallowed, so logging never throws.
                File.AppendAllText(_logFilePath, message + Environment.NewLine);
            }
        }
        catch
        {
            // Silently fail if we can't write to log file
        }
    }
}
