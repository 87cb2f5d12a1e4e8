/*
 * Adapts a log4net logger to this library's LogBase and ILog contract: the four level methods
 * funnel into one private Log call that passes the level, message and exception on, while the
 * Is*Enabled properties read straight from the same logger.
 */
using System;
using log4net;
using log4net.Core;

namespace QuasaRo.Common.Lib.Logging.Log4Net
{
    // log4net's LogManager and Level, not the ones of the enclosing QuasaRo.Common.Lib.Logging.
    using LogManager = log4net.LogManager;
    using Level = log4net.Core.Level;

    public class Log4NetLog : LogBase, ILog
    {
        /// <summary>
        /// log4net uses this type as the stack boundary, so caller location info points at the code
        /// that called this wrapper rather than at Log4NetLog itself.
        /// </summary>
        private static readonly Type LoggerType = typeof(Log4NetLog);
        private readonly log4net.ILog _logger;

        public override bool IsDebugEnabled => _logger.IsDebugEnabled;
        public override bool IsWarnEnabled => _logger.IsWarnEnabled;
        public override bool IsErrorEnabled => _logger.IsErrorEnabled;
        public override bool IsInfoEnabled => _logger.IsInfoEnabled;

        public Log4NetLog(string name)
        {
            _logger = LogManager.GetLogger(name);
        }

        public Log4NetLog(Type type)
        {
            _logger = LogManager.GetLogger(type);
        }


        public override void Info(object message, Exception exception)
        {
            Log(Level.Info, message, exception);
        }

        public override void Debug(object message, Exception exception)
        {
            Log(Level.Debug, message, exception);
        }

        public override void Warn(object message, Exception exception)
        {
            Log(Level.Warn, message, exception);
        }

        public override void Error(object message, Exception exception)
        {
            Log(Level.Error, message, exception);
        }
        
        private void Log(Level level, object message, Exception exception = null)
        {
            // Going through the inner ILogger is what lets the level and the boundary type be
            // passed explicitly.
            _logger.Logger.Log(LoggerType, level, message, exception);
        }
    }
}
