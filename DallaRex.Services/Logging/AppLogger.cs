using System;
using System.IO;
using System.Text;
using DallaRex.Services.Common;

namespace DallaRex.Services.Logging;

/// <summary>
/// Appends one timestamped line per entry to LocalApplicationData/DallaRex/Logs/dallarex.log.
/// Logging never throws: a write that fails is dropped.
/// </summary>
public class AppLogger : IAppLogger
{
    private static readonly object FileLock = new();
    private readonly string _logFile = Path.Combine(AppDataFolder.Default, "Logs", "dallarex.log");

    public void LogError(string source, string action, Exception ex, string? details = null)
    {
        string text = string.IsNullOrWhiteSpace(details) ? ex.ToString() : details + " | " + ex;
        Write("ERROR", source, action, text);
    }

    public void LogWarning(string source, string action, string message) => Write("WARN", source, action, message);

    private void Write(string level, string source, string action, string text)
    {
        try
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
                File.AppendAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{source}/{action}] {text}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
