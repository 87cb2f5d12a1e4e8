/*
 * Buffers log events from an EventLoggerProvider in a thread-safe queue until they are read one at
 * a time. The subscription to the provider's Log event starts in the constructor and ends in
 * Dispose. LastAccessed is refreshed on creation and on each Read, which lets MemoryLogFactory
 * expire idle logs.
 */
using System;
using System.Collections.Concurrent;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    internal class MemoryLog : IDisposable
    {
        private EventLoggerProvider? _provider;
        public string LogId { get; private set; }

        private readonly ConcurrentQueue<LogEventArgs> _logEntries = new ConcurrentQueue<LogEventArgs>();

        public DateTime LastAccessed { get; private set; }

        public MemoryLog(string logId, EventLoggerProvider provider)
        {
            // A null logId is rejected before subscribing, so a failed construction leaves no
            // handler attached to the provider.
            if (logId == null) throw new ArgumentNullException(nameof(logId));

            Touch();
            LogId = logId;
            _provider = provider;
            _provider.Log += ProviderLog;
        }

        private void ProviderLog(object? sender, LogEventArgs e)
        {
            _logEntries.Enqueue(e);
        }

        /// <summary>
        /// Returns the oldest queued event, or null when the queue is empty. Touching comes first,
        /// so even an empty read counts as activity.
        /// </summary>
        public LogEventArgs Read()
        {
            Touch();
            if (_logEntries.Count == 0)
                return null;
            _logEntries.TryDequeue(out var contextInfo);
            return contextInfo;
        }

        /// <summary>
        /// Detaching the handler matters because the provider's event holds a reference to this log
        /// and would otherwise keep queuing events into it after removal.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                _provider.Log -= ProviderLog;
                _provider = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);

        }

        public void Touch()
        {
            LastAccessed = DateTime.Now;
        }
    }
}
