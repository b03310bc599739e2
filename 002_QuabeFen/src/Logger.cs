using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using QuabeFen;

namespace QuabeFen
{
    /// <summary>
    /// Every public member catches its own exceptions, so logging never throws to callers.
    /// </summary>
    public static class Logger
    {
        private static readonly string LogsDirectory;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Runs once before first use. If the main module path is null, logs go under
        /// ApplicationData instead. LogsDirectory is set before CleanupOldLogs runs, because
        /// cleanup can itself log through Info.
        /// </summary>
        static Logger()
        {
            // Set up logs directory next to the executable
            LogsDirectory = Path.Combine(
                Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "logs"
            );

            // Ensure logs directory exists
            try
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    Directory.CreateDirectory(LogsDirectory);
                }

                // Clean up old logs (keep only 10 most recent)
                CleanupOldLogs();
            }
            catch
            {
                // Silently fail if logs directory can't be created
            }
        }

        private static string GetTodayLogFile()
        {
            // Uses local time, so a new file starts at local midnight. One file holds one calendar
            // day.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            return Path.Combine(LogsDirectory, $"log-{today}.txt");
        }

        private static bool IsFullLoggingEnabled()
        {
            try
            {
                return AppSettings.Get("EnableFullLogging", false);
            }
            catch
            {
                // A failing settings read counts as "off", so only errors are written.
                return false;
            }
        }

        public static void Log(string message, string level = "INFO")
        {
            try
            {
                // Only log if full logging is enabled, or if it's an error
                if (!IsFullLoggingEnabled() && level != "ERROR")
                {
                    // Only the exact, case-sensitive level "ERROR" gets past here when full
                    // logging is off. WARN, INFO and DEBUG are dropped.
                    return;
                }

                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                string logMessage = $"[{timestamp}] [{level}] {message}";

                // Serializes appends from threads in this process so lines don't interleave.
                lock (_lockObject)
                {
                    try
                    {
                        string todayLogFile = GetTodayLogFile();
                        File.AppendAllText(todayLogFile, logMessage + Environment.NewLine);
                    }
                    catch
                    {
                        // Silently fail if logging fails to avoid infinite loops
                    }
                }
            }
            catch
            {
                // Silently fail if logging fails to avoid infinite loops
            }
        }

        public static void Error(string message, Exception ex = null)
        {
            // Only the exception message is kept, not its stack trace or inner exceptions.
            string errorMessage = ex != null ? $"{message} - Exception: {ex.Message}" : message;
            Log(errorMessage, "ERROR");
        }

        public static void Info(string message)
        {
            Log(message, "INFO");
        }

        public static void Warning(string message)
        {
            Log(message, "WARN");
        }

        public static void Debug(string message)
        {
            Log(message, "DEBUG");
        }

        /// <summary>
        /// Clean up old log files, keeping only the 10 most recent
        /// </summary>
        public static void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    return;
                }

                // Get all log files
                var logFiles = Directory.GetFiles(LogsDirectory, "log-*.txt")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();

                if (IsFullLoggingEnabled())
                {
                    Info($"Found {logFiles.Count} log files");
                }

                // Keep only the 10 most recent files
                if (logFiles.Count > 10)
                {
                    // Cleanup ranks files by creation time, newest first, and keeps the first ten.
                    // For example, 13 files means 3 are deleted.
                    var filesToDelete = logFiles.Skip(10).ToList();
                    foreach (var file in filesToDelete)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                            // Continue with other files if one fails to delete
                        }
                    }

                    if (IsFullLoggingEnabled())
                    {
                        Info($"Cleaned up {filesToDelete.Count} old log files, kept 10 most recent");
                    }
                }
            }
            catch
            {
                // Silently fail if cleanup fails
            }
        }

        // Get current logging status for debugging
        public static string GetLoggingStatus()
        {
            try
            {
                bool fullLoggingEnabled = IsFullLoggingEnabled();
                return fullLoggingEnabled ? "Full logging enabled" : "Errors only";
            }
            catch
            {
                return "Unknown";
            }
        }

        // Get the current log file path
        public static string GetCurrentLogFile()
        {
            return GetTodayLogFile();
        }

        // Get all log files
        public static List<string> GetAllLogFiles()
        {
            try
            {
                if (!Directory.Exists(LogsDirectory))
                    return new List<string>();

                // The year-first, zero-padded date in each name makes name order match date order,
                // so a descending sort puts the newest day first.
                return Directory.GetFiles(LogsDirectory, "log-*.txt")
                    .OrderByDescending(f => f) // Most recent first
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        public static string ReadTodayLog()
        {
            try
            {
                string todayLogFile = GetTodayLogFile();
                return File.Exists(todayLogFile) ? File.ReadAllText(todayLogFile) : "No log for today";
            }
            catch (Exception ex)
            {
                // Returns error text instead of throwing, so callers always get a string.
                return $"Error reading log: {ex.Message}";
            }
        }
    }
}
