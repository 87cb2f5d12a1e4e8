/*
 * Carries one log message to the handlers of the Log event.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace QuasaRo.Core.Common.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogLevel LogLevel { get; set; }
        public EventId EventId { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Date and ThreadId default to the moment and thread where the args are built, which for
        /// EventLoggerProvider is the logging call itself.
        /// </summary>
        public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;
        public int ThreadId { get; set; } = Thread.CurrentThread.ManagedThreadId;
    }
}
