// Stand-in replacement of the outside EasyAnalyzerGateway library: the error log file.
using System;
using System.IO;

namespace EasyAnalyzerGateway.Core.Logging
{
    /// <summary>
    /// Appends timestamped lines to a daily file in the "logs" folder beside the exe. Files older
    /// than the retention days are deleted when the logger is created; 0 keeps all.
    /// </summary>
    public class ErrorLogger
    {
        private readonly string _directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        private readonly object _lock = new object();

        public ErrorLogger(int logRetentionDays)
        {
            Directory.CreateDirectory(_directory);
            if (logRetentionDays <= 0) return;
            foreach (var file in Directory.GetFiles(_directory, "*.log"))
            {
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-logRetentionDays))
                    File.Delete(file);
            }
        }

        public void LogError(string message, string code) => Write("ERROR", code, message);

        public void LogError(string message, Exception exception, string code) =>
            Write("ERROR", code, exception == null ? message : message + Environment.NewLine + exception);

        public void LogWarning(string message, string code) => Write("WARN", code, message);

        private void Write(string level, string code, string message)
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{code ?? "-"}] {message}{Environment.NewLine}";
            lock (_lock)
                File.AppendAllText(Path.Combine(_directory, $"{now:yyyy-MM-dd}.log"), line);
        }
    }
}
