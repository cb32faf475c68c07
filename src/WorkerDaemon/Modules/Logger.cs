/*
 * Appends timestamped messages to one text file whose earlier content the constructor replaces;
 * failures inside Log are swallowed, so logging never throws to callers.
 */
using System;
using System.IO;

namespace WorkerDaemon.Modules
{
    public class Logger
    {
        private readonly string _logPath;

        public Logger(string logPath)
        {
            _logPath = logPath;
            // Overwrites any existing file, and unlike Log this write is unguarded, so a bad path
            // throws from the constructor.
            File.WriteAllText(_logPath, $"Log started at {DateTime.Now}{Environment.NewLine}");
        }

        public void Log(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n{Environment.NewLine}";
                File.AppendAllText(_logPath, logEntry);
            }
            catch
            {
                // Silently ignore logging errors
            }
        }
    }
}
