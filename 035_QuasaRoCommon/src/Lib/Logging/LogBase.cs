namespace QuasaRo.Common.Lib.Logging
{
    using System;

    [Serializable]
    public abstract class LogBase : ILog
    {
        public abstract bool IsDebugEnabled { get; }

        public abstract bool IsWarnEnabled { get; }

        public abstract bool IsErrorEnabled { get; }

        public abstract bool IsInfoEnabled { get; }

        public bool IsDebugVerboseEnabled
        {
            // Verbose output needs both the config switch and the subclass's debug level, so
            // turning off debug also silences verbose logging.
            get { return LogManagerConfigurationSection.Instance.DebugVerbose && this.IsDebugEnabled; }
        }

        /// <summary>
        /// The single-argument overloads pass a null exception, so subclasses must accept null in
        /// every two-argument method.
        /// </summary>
        public void Debug(object message)
        {
            this.Debug(message, null);
        }

        public abstract void Debug(object message, Exception exception);

        public void Warn(object message)
        {
            this.Warn(message, null);
        }

        public abstract void Warn(object message, Exception exception);

        public abstract void Error(object message, Exception exception);

        public void Error(object message)
        {
            this.Error(message, null);
        }

        public void DebugVerbose(object message)
        {
            this.DebugVerbose(message, null);
        }

        public void DebugVerbose(object message, Exception exception)
        {
            // Returning early skips the Debug call and any message formatting a subclass would do
            // for it.
            if (!this.IsDebugVerboseEnabled)
            {
                return;
            }

            this.Debug(message, exception);
        }

        public void Info(object message)
        {
            this.Info(message, null);
        }

        public abstract void Info(object message, Exception exception);
    }
}
