using System;

namespace QuasaRo.Common.Lib.Logging
{
    /// <summary>
    /// The <see cref="ILog"/> that <see cref="LogManager"/> hands out; it writes to the
    /// <see cref="ILogger"/> the current system log manager gives for its name. Backends use this
    /// type as the boundary when they look up the caller on the stack, so every call to the
    /// backend is made from this class.
    /// </summary>
    public sealed class Log : ILog
    {
        private readonly string _name;
        private Tuple<ILogManager, ILogger> _current;

        internal Log(string name)
        {
            _name = name;
        }

        private ILogger Logger
        {
            get
            {
                var manager = LogManager.SystemLogManager;
                var current = _current;
                if (current == null || !ReferenceEquals(current.Item1, manager))
                {
                    current = Tuple.Create(manager, manager.GetLogger(_name));
                    _current = current;
                }
                return current.Item2;
            }
        }

        public bool IsVerboseEnabled => Logger.IsEnabled(Level.Verbose);
        public bool IsDebugEnabled => Logger.IsEnabled(Level.Debug);
        public bool IsWarnEnabled => Logger.IsEnabled(Level.Warn);
        public bool IsErrorEnabled => Logger.IsEnabled(Level.Error);
        public bool IsInfoEnabled => Logger.IsEnabled(Level.Info);
        public bool IsCriticalEnabled => Logger.IsEnabled(Level.Critical);

        public bool IsEnabled(Level level)
        {
            return Logger.IsEnabled(level);
        }

        void ILog.Log(Level level, string message, Exception exception)
        {
            Write(level, message, exception);
        }

        public void Verbose(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Verbose, messageFunc, exception); }
        public void Debug(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Debug, messageFunc, exception); }
        public void Info(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Info, messageFunc, exception); }
        public void Warn(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Warn, messageFunc, exception); }
        public void Error(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Error, messageFunc, exception); }
        public void Critical(Func<object> messageFunc, Exception exception = null) { WriteFunc(Level.Critical, messageFunc, exception); }

        public void Verbose(object message, Exception exception) { Write(Level.Verbose, message, exception); }
        public void Debug(object message, Exception exception) { Write(Level.Debug, message, exception); }
        public void Info(object message, Exception exception) { Write(Level.Info, message, exception); }
        public void Warn(object message, Exception exception) { Write(Level.Warn, message, exception); }
        public void Error(object message, Exception exception) { Write(Level.Error, message, exception); }
        public void Critical(object message, Exception exception) { Write(Level.Critical, message, exception); }

        public void Verbose(object message) { Write(Level.Verbose, message, null); }
        public void Debug(object message) { Write(Level.Debug, message, null); }
        public void Info(object message) { Write(Level.Info, message, null); }
        public void Warn(object message) { Write(Level.Warn, message, null); }
        public void Error(object message) { Write(Level.Error, message, null); }
        public void Critical(object message) { Write(Level.Critical, message, null); }

        private void Write(Level level, object message, Exception exception)
        {
            var logger = Logger;
            if (logger.IsEnabled(level))
                logger.Log(level, message, exception);
        }

        /// <summary>
        /// The message is built only when the level is enabled.
        /// </summary>
        private void WriteFunc(Level level, Func<object> messageFunc, Exception exception)
        {
            var logger = Logger;
            if (logger.IsEnabled(level))
                logger.Log(level, messageFunc(), exception);
        }
    }
}
