/*
 * Records each log message twice. One copy goes into an in-memory list for UI binding, kept newest
 * first and capped at 500; the other is appended as a line to runtime.log under the local
 * application data folder. The list is changed only through the UI dispatcher, and one static lock
 * serializes file writes from any thread.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Windows;

namespace SolbeZa.Core
{
    public sealed class DebugLogger : INotifyPropertyChanged
    {
        public static readonly DebugLogger Instance = new DebugLogger();

        private const int MaxLogs = 500;
        private static readonly string LogDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SolbeZa", "logs");
        private static readonly string LogFilePath = System.IO.Path.Combine(LogDirectory, "runtime.log");
        private static readonly object LogFileLock = new object();

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<LogEntry> Logs { get; } = new();

        private DebugLogger()
        {
        }

        public void Log(string message, LogLevel level = LogLevel.Info, string category = "General")
        {
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Category = category,
                Message = message
            };

            // Invoke blocks the caller until the UI thread has inserted the entry; with no
            // Application, only the file is written. Example: the 501st entry goes to index 0 and
            // the oldest entry, at the end, is removed.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Logs.Insert(0, entry);
                if (Logs.Count > MaxLogs)
                {
                    Logs.RemoveAt(Logs.Count - 1);
                }
            });

            try
            {
                System.IO.Directory.CreateDirectory(LogDirectory);
                // The file line takes its own DateTime.Now in round-trip "O" format, so it can
                // differ slightly from the entry's Timestamp. The file has no size cap.
                var line = $"{DateTime.Now:O} [{category}] {level}: {message}{Environment.NewLine}";
                lock (LogFileLock)
                {
                    System.IO.File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empties only the in-memory list; runtime.log is left as it is.
        /// </summary>
        public void Clear()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Logs.Clear();
            });
        }
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; init; }
        public LogLevel Level { get; init; }
        public string Category { get; init; } = "";
        public string Message { get; init; } = "";

        /// <summary>
        /// Example: 14:03:07.125 from the local-time Timestamp.
        /// </summary>
        public string FormattedTime => Timestamp.ToString("HH:mm:ss.fff");
        public string Icon => Level switch
        {
            LogLevel.Success => "✅",
            LogLevel.Error => "❌",
            LogLevel.Warning => "⚠\uFE0F",
            LogLevel.Info => "ℹ\uFE0F",
            LogLevel.Debug => "🔍",
            _ => "📝"
        };
    }
}
