/*
 * Hands out one shared Logger per integer channel and turns each level call into a timestamped
 * LogEntry raised through LogEvent. GetInstance creates a channel's logger on its first request.
 * Entries go synchronously, on the caller's thread, to the handlers attached at that moment; with
 * none attached the message is dropped.
 */
using System;
using System.Collections.Generic;

namespace Intel.Cysafen.Dppa.Shared
{
    public enum LogLevel
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose,
        Debug
    }

    public class LogEntry
    {
        public DateTime Time { get; private set; }
        public LogLevel Level { get; private set; }
        public string Message { get; private set; }

        public LogEntry(DateTime time, LogLevel level, string message)
        {
            Time = time;
            Level = level;
            Message = message;
        }
    }

    public delegate void LogEventHandler(LogEntry log);

    /// <summary>
    /// One logger per channel. Each message is handed to every subscriber of LogEvent.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Locked on itself, so concurrent first requests for the same channel create only one
        /// logger.
        /// </summary>
        private static readonly Dictionary<int, Logger> Instances = new Dictionary<int, Logger>();

        public event LogEventHandler LogEvent;

        /// <summary>
        /// Private, so loggers come only from GetInstance.
        /// </summary>
        private Logger()
        {
        }

        public static Logger GetInstance(int channel)
        {
            lock (Instances)
            {
                Logger logger;
                if (!Instances.TryGetValue(channel, out logger))
                {
                    logger = new Logger();
                    Instances[channel] = logger;
                }
                return logger;
            }
        }

        private void Log(LogLevel level, string message)
        {
            // The ?. operator reads the event once, so a handler list that empties concurrently
            // does not lead to a null invocation; the time is local time.
            LogEvent?.Invoke(new LogEntry(DateTime.Now, level, message));
        }

        public void Critical(string message)
        {
            Log(LogLevel.Critical, message);
        }

        public void Error(string message)
        {
            Log(LogLevel.Error, message);
        }

        public void Warning(string message)
        {
            Log(LogLevel.Warning, message);
        }

        public void Information(string message)
        {
            Log(LogLevel.Information, message);
        }

        public void Verbose(string message)
        {
            Log(LogLevel.Verbose, message);
        }

        public void Debug(string message)
        {
            Log(LogLevel.Debug, message);
        }
    }
}
