/*
 * Adapts the library's ILogger to a named log4net logger, turning each library Level into the
 * log4net level of the same name before logging or checking whether that level is enabled.
 */
using System;
using log4net.Core;
namespace QuasaRo.Common.Lib.Logging.Log4Net
{
    public class Log4NetLogger : ILogger
    {
        private readonly log4net.ILog _log;
        /// <summary>
        /// Passed to log4net as the boundary type it uses when locating the caller for location
        /// info.
        /// </summary>
        private static readonly Type LoggerType = typeof(Log);

        public Log4NetLogger(string name)
        {
            _log = log4net.LogManager.GetLogger(name);
        }

        public void Log(Level level, object message, Exception exception)
        {
            var log4NetLevel = GetLevel(level);
            _log.Logger.Log(LoggerType, log4NetLevel, message, exception);
        }

        public bool IsEnabled(Level level)
        {
            return _log.Logger.IsEnabledFor(GetLevel(level));
        }

        /// <summary>
        /// Maps one to one by name, e.g. Level.Warn becomes log4net Warn; any other value throws
        /// ArgumentOutOfRangeException, so Log and IsEnabled both throw for it.
        /// </summary>
        private log4net.Core.Level GetLevel(Level level)
        {
            switch (level)
            {
                case Level.Verbose:
                    return log4net.Core.Level.Verbose;
                case Level.Debug:
                    return log4net.Core.Level.Debug;
                case Level.Info:
                    return log4net.Core.Level.Info;
                case Level.Warn:
                    return log4net.Core.Level.Warn;
                case Level.Error:
                    return log4net.Core.Level.Error;
                case Level.Critical:
                    return log4net.Core.Level.Critical;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        }
    }
}
