/*
 * Keeps one in-memory log per log id, each buffering events from a shared EventLoggerProvider, and
 * defines the entry and list shapes shown on a log page. MemoryLogFactory holds every MemoryLog in
 * one list and locks on that list for each operation. Provider must be set before any log can be
 * created. Each lookup refreshes the requested log's access time and disposes logs that have been
 * untouched for ten minutes, which unsubscribes them from the provider.
 */
using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{

    internal static class MemoryLogFactory
    {
        internal static readonly List<MemoryLog> MemoryLogs = new List<MemoryLog>();

        public static EventLoggerProvider? Provider { get; set; }

        internal static MemoryLog GetMemoryLog(string loggerId)
        {
            // Returns null instead of creating a log while no provider is set, so callers must
            // handle a null result.
            if (Provider is null) return null;

            lock (MemoryLogs)
            {
                var memoryLog = MemoryLogs.SingleOrDefault(m => Equals(m.LogId, loggerId));
                if (memoryLog == null)
                {
                    memoryLog = new MemoryLog(loggerId, Provider);
                    MemoryLogs.Add(memoryLog);
                }
                // The log is touched before the purge, so the requested log survives even if it
                // had been idle past the cutoff.
                memoryLog.Touch();

                RemoveExpiredLogs();

                return memoryLog;
            }
        }

        internal static void RemoveMemoryLog(string logId)
        {
            lock (MemoryLogs)
            {
                var log = MemoryLogs.FirstOrDefault(m => Equals(m.LogId, logId));
                if (log == null) return;
                MemoryLogs.Remove(log);
                log.Dispose();
            }
        }

        internal static void RemoveExpiredLogs()
        {
            // Calling this from GetMemoryLog while that lock is already held works because C#
            // locks are re-entrant on the same thread.
            lock (MemoryLogs)
            {
                var timeStamp = DateTime.Now.Subtract(TimeSpan.FromMinutes(10));
                // The loop walks backwards so that removing an entry does not shift entries still
                // to be visited. A log last touched at 9:00 is removed by a call at 9:11, because
                // the cutoff is then 9:01.
                for (var i = MemoryLogs.Count - 1; i >= 0; i--)
                {
                    var log = MemoryLogs[i];
                    if (log.LastAccessed >= timeStamp) continue;

                    log.Dispose();
                    MemoryLogs.Remove(log);
                }
            }
        }
    }

    public class LogEntry
    {
        public string Date { get; set; }
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public int ThreadId { get; set; }
    }

    public class LogEventModel
    {
        public List<LogEntry> LogEvents { get; set; }

        /// <summary>
        /// The list starts empty, so views can enumerate LogEvents without a null check.
        /// </summary>
        public LogEventModel()
        {
            LogEvents = new List<LogEntry>();          
        }
    }
}
