// Stand-in for the maker's ZENLELIX.Common.Logging.Logger, which can't be had (see stubs/README.md):
// only the members this project calls, writing plain timestamped lines to a daily log file.
using System;
using System.IO;
using System.Linq;

namespace ZENLELIX.Common.Logging
{
    public class Logger
    {
        private readonly object _lock = new object();
        private readonly string _logFile;

        /// <param name="maxLogFiles">How many of this logger's files are kept at the most; older ones are deleted.</param>
        public Logger(string loggerName, string logFolder, int retentionDays, bool enableDebugLogs, int maxLogFiles)
        {
            Directory.CreateDirectory(logFolder);
            _logFile = Path.Combine(logFolder, $"{loggerName}_{DateTime.Now:yyyyMMdd}.log");

            // Today's file counts as one of the kept files.
            var olderFiles = new DirectoryInfo(logFolder).GetFiles(loggerName + "_*.log").Where(f => f.FullName != _logFile).OrderByDescending(f => f.LastWriteTime);
            foreach (var file in olderFiles.Where((f, i) => i >= maxLogFiles - 1 || f.LastWriteTime < DateTime.Now.AddDays(-retentionDays)).ToList())
            {
                file.Delete();
            }
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }
}
