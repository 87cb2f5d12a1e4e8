// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Logging (ILogger, ILoggerFactory, the Write* helpers and a default factory over System.Diagnostics trace).
using System;
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.Owin.Logging
{
    public interface ILogger
    {
        bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter);
    }

    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }

    public static class LoggerFactory
    {
        public static ILoggerFactory Default { get; set; } = new TraceLoggerFactory();

        private sealed class TraceLoggerFactory : ILoggerFactory
        {
            public ILogger Create(string name)
            {
                return new TraceLogger(new TraceSource(name));
            }
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly TraceSource _source;

            public TraceLogger(TraceSource source)
            {
                _source = source;
            }

            public bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter)
            {
                if (!_source.Switch.ShouldTrace(eventType)) return false;
                if (state != null) _source.TraceEvent(eventType, eventId, formatter(state, exception));
                return true;
            }
        }
    }

    public static class LoggerExtensions
    {
        private static readonly Func<object, Exception, string> TheMessage = (message, error) => (string)message;
        private static readonly Func<object, Exception, string> TheMessageAndError =
            (message, error) => string.Format(CultureInfo.CurrentCulture, "{0}\r\n{1}", message, error);

        public static bool IsEnabled(this ILogger logger, TraceEventType eventType)
        {
            return logger.WriteCore(eventType, 0, null, null, null);
        }

        public static void WriteVerbose(this ILogger logger, string data) { logger.WriteCore(TraceEventType.Verbose, 0, data, null, TheMessage); }
        public static void WriteInformation(this ILogger logger, string message) { logger.WriteCore(TraceEventType.Information, 0, message, null, TheMessage); }
        public static void WriteWarning(this ILogger logger, string message, params string[] args) { logger.WriteCore(TraceEventType.Warning, 0, string.Format(CultureInfo.InvariantCulture, message, args), null, TheMessage); }
        public static void WriteWarning(this ILogger logger, string message, Exception error) { logger.WriteCore(TraceEventType.Warning, 0, message, error, TheMessageAndError); }
        public static void WriteError(this ILogger logger, string message) { logger.WriteCore(TraceEventType.Error, 0, message, null, TheMessage); }
        public static void WriteError(this ILogger logger, string message, Exception error) { logger.WriteCore(TraceEventType.Error, 0, message, error, TheMessageAndError); }
        public static void WriteCritical(this ILogger logger, string message) { logger.WriteCore(TraceEventType.Critical, 0, message, null, TheMessage); }
        public static void WriteCritical(this ILogger logger, string message, Exception error) { logger.WriteCore(TraceEventType.Critical, 0, message, error, TheMessageAndError); }
    }
}
