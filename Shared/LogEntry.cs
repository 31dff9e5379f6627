/*
 * Defines the severity levels and the entry record that the logger queues and hands to its
 * observers. Each entry keeps the time, level and message set in its constructor.
 */
using System;

namespace Intel.Cysafen.Dppa.Shared
{
    public enum LogLevel : int
    {
        Verbose = 2,
        Information = 3,
        Warning = 4,
        Error = 5,
        Critical = 6,
    }

    public class LogEntry
    {
        public DateTime Time { get; private set; }
        public LogLevel Level { get; private set; }
        public string Message { get; private set; }

        public LogEntry(DateTime time, LogLevel level, string message)
        {
            this.Time = time;
            this.Level = level;
            this.Message = message;
        }
    }
}
