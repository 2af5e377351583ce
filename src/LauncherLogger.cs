using System;
using System.IO;

namespace EvnoRex
{
    /// <summary>
    /// Writes timestamped lines to launcher.log beside the executable; called before any window
    /// exists and inside catch blocks, so it never throws.
    /// </summary>
    public static class LauncherLogger
    {
        /// <summary>
        /// The lock only orders writes within this process.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// If the folder is not writable, every line is silently lost.
        /// </summary>
        private static readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");

        public static string GetLogFilePath() => _logFilePath;

        public static void LogInfo(string message) => Write("INFO", message, null);

        public static void LogWarning(string message) => Write("WARN", message, null);

        public static void LogError(string message, Exception? exception = null) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception? exception)
        {
            try
            {
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
                if (exception != null)
                    line += Environment.NewLine + exception;
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
