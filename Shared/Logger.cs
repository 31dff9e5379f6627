/*
 * Provides one asynchronous logger per integer channel. Callers enqueue entries and release a
 * semaphore permit. A background task started in the constructor waits on that semaphore, dequeues
 * entries in order and passes each to every LogEvent handler. Each handler runs on its own task
 * and is unsubscribed if it throws or exceeds the wait limit, and a warning about it goes back
 * through the same queue. Dispose releases one extra permit with no entry, which the consumer
 * takes as a stop signal after draining what was already queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cysafen.Dppa.Shared
{
    public delegate void LogEventHandler(LogEntry log);

    public sealed class Logger : IDisposable
    {
        /// <summary>
        /// Maximum count for the semaphore, so undelivered entries are limited only by
        /// Int32.MaxValue permits.
        /// </summary>
        private static int MAX_BUFFER_SIZE = Int32.MaxValue;
        /// <summary>
        /// Milliseconds a single handler may spend on one entry before it is dropped.
        /// </summary>
        private static int MAX_OBSERVER_WAIT_TIME = 60000;
        /// <summary>
        /// Map from channel to logger. GetInstance locks on this map.
        /// </summary>
        private static Dictionary<int, Logger> instances = new Dictionary<int, Logger>();

        private ConcurrentQueue<LogEntry> buffer = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Counts queued entries, plus one stop permit after Dispose. It starts at zero, so the
        /// consumer blocks until the first Log.
        /// </summary>
        private Semaphore logCount = new Semaphore(0, MAX_BUFFER_SIZE);
        private Task consumeLogTask;
        public event LogEventHandler LogEvent;

        private Logger()
        {
            // The consumer runs for the logger's whole lifetime. It ends only when a permit finds
            // the queue empty.
            consumeLogTask = Task.Run(() => consumeLog());
        }

        public static Logger GetInstance(int channel)
        {
            lock (instances)
            {
                // A disposed logger's consumer has stopped, so a fresh instance replaces it
                // instead of the disposed one being returned.
                if (!instances.ContainsKey(channel) || instances[channel].disposedValue)
                {
                    instances[channel] = new Logger();
                }

                return instances[channel];
            }
        }

        /// <summary>
        /// Appends target to a growing array and creates the array on first use. The array stays
        /// null while nothing needs removing.
        /// </summary>
        private void addToRemoveList(ref LogEventHandler[] toBeRemoved, LogEventHandler target)
        {
            if (toBeRemoved == null)
            {
                toBeRemoved = new LogEventHandler[] { target };
            }
            else
            {
                Array.Resize(ref toBeRemoved, toBeRemoved.Length + 1);
                toBeRemoved[toBeRemoved.Length - 1] = target;
            }
        }

        private void consumeOneLog(LogEntry log)
        {
            LogEventHandler observers = null;
            // Snapshots the delegate under the lock, so subscription changes made during delivery
            // affect only later entries.
            lock (this)
            {
                observers = LogEvent;
            }

            LogEventHandler[] toBeRemoved = null;
            if (observers != null)
            {
                // Handlers are called one after another and each is awaited before the next. A
                // slow handler can therefore delay the rest by up to the wait limit.
                var invokeChain = observers.GetInvocationList();
                for (int i = 0; i < invokeChain.Length; ++i)
                {
                    var handler = (LogEventHandler)invokeChain[i];
                    // Running the handler on a task lets Wait time out instead of blocking the
                    // consumer for good. After a timeout the handler itself keeps running.
                    var invokeTask = Task.Run(() =>
                    {
                        handler(log);
                    });

                    // Starts true so that an exception, which leaves it unassigned, is not also
                    // counted as a timeout.
                    bool complete = true;
                    try
                    {
                        complete = invokeTask.Wait(MAX_OBSERVER_WAIT_TIME);
                    }
                    catch (AggregateException exp)
                    {
                        addToRemoveList(ref toBeRemoved, handler);
                        // The warning is enqueued on this same logger, so the remaining handlers
                        // receive it as a later entry.
                        Warning("Drop log event handler of type '{0}' due to exception '{1}': '{2}' occurs", handler.GetType(), exp.InnerException.GetType(), exp.InnerException.Message);
                    }

                    if (!complete)
                    {
                        addToRemoveList(ref toBeRemoved, handler);
                        Warning("Drop log event handler of type '{0}' due to taking more than {1} ms to record a log entry", handler.GetType(), MAX_OBSERVER_WAIT_TIME);
                    }
                }
            }

            // Removals wait until after the loop so the invocation list being walked is not
            // changed. They happen under the same lock as the snapshot.
            if (toBeRemoved != null)
            {
                lock (this)
                {
                    foreach (LogEventHandler target in toBeRemoved)
                    {
                        LogEvent -= target;
                    }
                }
            }
        }

        private void consumeLog()
        {
            while (true)
            {
                // Every queued entry has its own permit, so a permit that finds the queue empty
                // can only be the extra one from Dispose. Entries queued before Dispose are
                // therefore delivered before the loop ends.
                logCount.WaitOne();
                LogEntry value;
                if (!buffer.TryDequeue(out value))
                {
                    break;
                }

                consumeOneLog(value);
            }
        }

        /// <summary>
        /// GetInstance reads this under the instances lock to spot a logger that must be recreated.
        /// </summary>
        bool disposedValue = false;

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (consumeLogTask != null)
                    {
                        // Releasing a permit with no entry tells the consumer to stop. Wait blocks
                        // until the consumer has drained the queue, so the semaphore is disposed
                        // only after the task stops using it.
                        logCount.Release();
                        consumeLogTask.Wait();
                        consumeLogTask = null;
                    }

                    logCount.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Log(LogEntry log)
        {
            // Enqueue comes before Release, so the consumer never gets a permit without an entry,
            // which it would treat as the stop signal.
            buffer.Enqueue(log);
            logCount.Release();
        }

        public void Log(DateTime time, LogLevel level, string message)
        {
            LogEntry log = new LogEntry(time, level, message);
            Log(log);
        }

        public void Log(DateTime time, LogLevel level, string format, params object[] objs)
        {
            // Formatting runs on the caller's thread, so a bad format string throws
            // FormatException there and not in the consumer.
            string message = String.Format(format, objs);
            LogEntry log = new LogEntry(time, level, message);
            Log(log);
        }

        public void Log(LogLevel level, string message)
        {
            // Without an explicit time, entries are stamped with UTC from
            // Utilities.GetCurrentTime.
            var time = Utilities.GetCurrentTime();
            Log(time, level, message);
        }

        public void Log(LogLevel level, string format, params object[] objs)
        {
            var time = Utilities.GetCurrentTime();
            Log(time, level, format, objs);
        }

        /// <summary>
        /// Each level-named overload only forwards to Log with its level fixed.
        /// </summary>
        public void Critical(DateTime time, string message)
        {
            Log(time, LogLevel.Critical, message);
        }

        public void Critical(DateTime time, string format, params object[] objs)
        {
            Log(time, LogLevel.Critical, format, objs);
        }

        public void Critical(string message)
        {
            Log(LogLevel.Critical, message);
        }

        public void Critical(string format, params object[] objs)
        {
            Log(LogLevel.Critical, format, objs);
        }

        public void Error(DateTime time, string message)
        {
            Log(time, LogLevel.Error, message);
        }

        public void Error(DateTime time, string format, params object[] objs)
        {
            Log(time, LogLevel.Error, format, objs);
        }

        public void Error(string message)
        {
            Log(LogLevel.Error, message);
        }

        public void Error(string format, params object[] objs)
        {
            Log(LogLevel.Error, format, objs);
        }

        public void Warning(DateTime time, string message)
        {
            Log(time, LogLevel.Warning, message);
        }

        public void Warning(DateTime time, string format, params object[] objs)
        {
            Log(time, LogLevel.Warning, format, objs);
        }

        public void Warning(string message)
        {
            Log(LogLevel.Warning, message);
        }

        public void Warning(string format, params object[] objs)
        {
            Log(LogLevel.Warning, format, objs);
        }

        public void Information(DateTime time, string message)
        {
            Log(time, LogLevel.Information, message);
        }

        public void Information(DateTime time, string format, params object[] objs)
        {
            Log(time, LogLevel.Information, format, objs);
        }

        public void Information(string message)
        {
            Log(LogLevel.Information, message);
        }

        public void Information(string format, params object[] objs)
        {
            Log(LogLevel.Information, format, objs);
        }

        public void Verbose(DateTime time, string message)
        {
            Log(time, LogLevel.Verbose, message);
        }

        public void Verbose(DateTime time, string format, params object[] objs)
        {
            Log(time, LogLevel.Verbose, format, objs);
        }

        public void Verbose(string message)
        {
            Log(LogLevel.Verbose, message);
        }

        public void Verbose(string format, params object[] objs)
        {
            Log(LogLevel.Verbose, format, objs);
        }

        /// <summary>
        /// The Debug overloads have empty bodies: nothing is formatted or queued.
        /// </summary>
        public void Debug(DateTime time, string message) { }
        public void Debug(DateTime time, string format, params object[] objs) { }
        public void Debug(string message) { }
        public void Debug(string format, params object[] objs) { }
    }
}
