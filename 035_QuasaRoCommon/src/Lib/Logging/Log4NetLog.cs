/*
 * Adapts a log4net logger to the ILog interface. Each one-argument method passes a null exception
 * to its two-argument form, which picks a log4net level and hands off to the private Log helper.
 * DebugVerbose writes at Debug level, and only while the DebugVerbose flag of
 * LogManagerConfigurationSection.Instance is set.
 */
using System;
using log4net;
using log4net.Core;
using log4net.Config;

namespace QuasaRo.Common.Lib.Logging
{
    public class Log4NetLog : ILog
    {
        /// <summary>
        /// log4net takes this type as the call-stack boundary, so the reported log location is the
        /// code that called this wrapper, not a method inside it.
        /// </summary>
        private static readonly Type LoggerType = typeof(Log4NetLog);

        private readonly log4net.ILog _logger;

        public Log4NetLog(string name)
        {
            _logger = log4net.LogManager.GetLogger(name);
        }

        public Log4NetLog(Type type)
        {
            _logger = log4net.LogManager.GetLogger(type);
        }

        public void Debug(object message)
        {
            Debug(message, null);
        }

        public void Warn(object message)
        {
            Warn(message, null);
        }
        public void Error(object message)
        {
            Error(message, null);
        }

        public void DebugVerbose(object message)
        {
            DebugVerbose(message, null);
        }
        public void DebugVerbose(object message, Exception exception)
        {
            // When the flag is off, the message is dropped before it reaches log4net.
            if (!LogManagerConfigurationSection.Instance.DebugVerbose)
            {
                return;
            }

            Debug(message, exception);
        }

        public void Debug(object message, Exception exception)
        {
            Log(log4net.Core.Level.Debug, message, exception);
        }

        public void Warn(object message, Exception exception)
        {
            Log(log4net.Core.Level.Warn, message, exception);
        }

        public void Error(object message, Exception exception)
        {
            Log(log4net.Core.Level.Error, message, exception);
        }

        private void Log(log4net.Core.Level level, object message, Exception exception = null)
        {
            _logger.Logger.Log(LoggerType, level, message, exception);
        }
    }
}
