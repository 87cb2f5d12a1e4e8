/*
 * Provides a do-nothing logging backend. Every logger it hands out is one shared instance that
 * reports every level as disabled and discards every message. Callers can then log without null
 * checks when no real logging is configured.
 */
namespace QuasaRo.Common.Lib.Logging
{
    using System;

    public class NoLogManager : ILogManager
    {
        /// <summary>
        /// Both singletons are created once when the class initializes and are shared by all
        /// callers.
        /// </summary>
        private static readonly ILogManager _instance = new NoLogManager();

        private static readonly ILog _logInstance = new NoLog();

        public static ILogManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The type or name is ignored, so every request returns the same NoLog instance, whatever
        /// its argument.
        /// </summary>
        public ILog GetLogger(Type type)
        {
            return _logInstance;
        }

        public ILog GetLogger(string name)
        {
            return _logInstance;
        }

        /// <summary>
        /// Every flag returns false, so callers that test a flag first skip building the message.
        /// The write methods have empty bodies, so anything passed in, including null, is dropped.
        /// </summary>
        private class NoLog : ILog
        {
            public bool IsDebugVerboseEnabled { get { return false; } }

            public bool IsDebugEnabled { get { return false; } }

            public bool IsWarnEnabled { get { return false; } }

            public bool IsErrorEnabled { get { return false; } }

            public bool IsInfoEnabled { get { return false; } }

            public void Debug(object message)
            {
            }

            public void Debug(object message, Exception exception)
            {
            }

            public void Warn(object message)
            {
            }

            public void Warn(object message, Exception exception)
            {
            }

            public void Error(object message, Exception exception)
            {
            }

            public void Error(object message)
            {
            }

            public void DebugVerbose(object message)
            {
            }

            public void DebugVerbose(object message, Exception exception)
            {
            }

            public void Info(object message)
            {
            }

            public void Info(object message, Exception exception)
            {
            }
        }
    }
}
