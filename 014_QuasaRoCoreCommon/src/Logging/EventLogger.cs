/*
 * Forwards every log call, already formatted, to the EventLoggerProvider that created it, tagged
 * with this logger's category.
 */
using Microsoft.Extensions.Logging;
using System;

namespace QuasaRo.Core.Common.Logging
{
    internal sealed class EventLogger : ILogger
    {
        private readonly EventLoggerProvider _provider;
        private readonly string _categoryName;

        public EventLogger(EventLoggerProvider provider, string categoryName) 
        {
            _provider = provider;
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state)
            => null;

        /// <summary>
        /// Every level passes here, so any filtering is left to the subscribers of the provider's
        /// Log event.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs on every call, since no level is ever filtered out.
            _provider.LogMessage(logLevel, eventId, _categoryName, formatter(state, exception), exception);
        }
    }
}
