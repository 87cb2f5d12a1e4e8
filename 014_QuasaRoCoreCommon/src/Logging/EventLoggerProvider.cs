/*
 * Exposes log messages as a .NET event: each logger it creates calls LogMessage, which packs the
 * values into LogEventArgs and raises Log synchronously on the calling thread, with the provider
 * as sender.
 */
using Microsoft.Extensions.Logging;
using System;

namespace QuasaRo.Core.Common.Logging
{
    public class EventLoggerProvider : ILoggerProvider
    {
        public event EventHandler<LogEventArgs> Log;

        ILogger ILoggerProvider.CreateLogger(string categoryName)
        {
            // Each call makes a new logger that holds only the category.
            return new EventLogger(this, categoryName);
        }

        public void Dispose()
        {
        }

        private void OnLog(object sender, LogEventArgs args)
        {
            // With no subscribers the message is simply dropped.
            if (Log != null) Log(sender, args);
        }

        internal void LogMessage(LogLevel logLevel, EventId eventId, string categoryName, string message, Exception exception)
        {
            OnLog(this, new LogEventArgs
            {
                LogLevel = logLevel,
                EventId = eventId,
                Category = categoryName,
                Exception = exception,
                Message = message
            });
        }
    }
}
