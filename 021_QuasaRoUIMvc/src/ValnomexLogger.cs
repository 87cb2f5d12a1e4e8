/*
 * Adapts OWIN logging to the application's ILog. Each logger wraps the log named after the OWIN
 * source and maps OWIN event types to log levels through a supplied function.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using QuasaRo.Core.Common.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Logging;

namespace QuasaRo.UI.Mvc
{
    public class ValnomexLogger : Microsoft.Owin.Logging.ILogger
    {
        private readonly Func<TraceEventType, LogLevel> _getLogLevel;
        private readonly ILog _log;

        public ValnomexLogger(
            Assembly repositoryAssembly,
            string name,
            Func<TraceEventType, LogLevel> getLogLevel)
        {
            _getLogLevel = getLogLevel;
            _log = LogManager.GetLogger(name);
        }

        /// <summary>
        /// OWIN asks whether a level is enabled by calling with null state, so that case only
        /// reports IsEnabled. Otherwise a disabled level returns false without logging. An enabled
        /// message is formatted, gets the current System.Web request's method and URL appended when
        /// there is a request, and true is returned.
        /// </summary>
        public bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter)
        {
            LogLevel logLevel = _getLogLevel.Invoke(eventType);

            if (state == null)
            {
                return _log.IsEnabled(logLevel);
            }

            if (!_log.IsEnabled(logLevel))
            {
                return false;
            }

            string message = formatter.Invoke(state, exception);
            var request = System.Web.HttpContext.Current?.Request;
            if (request != null)
            {
                message += $"\n{request.HttpMethod} {request.Url}";
            }

            _log.Log(logLevel, exception, message);
            return true;
        }
    }
}
