/*
 * Gives logger implementations one abstract base. Derived classes supply only the four level flags
 * and the four two-argument write methods; everything else routes through them. Single-argument
 * overloads pass a null exception, and verbose output is debug output gated by a configuration
 * switch. The lazy overloads and the Level-based entry points let callers pick a level at run time
 * or skip building costly messages.
 */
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

        /// <summary>
        /// Both the configuration switch and the derived class's debug flag must be on, so verbose
        /// output can never appear while debug is off.
        /// </summary>
        public bool IsDebugVerboseEnabled
        {
            get { return LogManagerConfigurationSection.Instance.DebugVerbose && this.IsDebugEnabled; }
        }

        /// <summary>
        /// Each single-argument overload forwards with a null exception, so derived classes
        /// implement only the two-argument form.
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

        /// <summary>
        /// This is the only place verbose output is filtered. When the gate is open the message
        /// goes out through the ordinary Debug method.
        /// </summary>
        public void DebugVerbose(object message, Exception exception)
        {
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
        // The members below complete ILog on top of the members above: verbose output is the
        // DebugVerbose output and critical output goes out as an error.
        public bool IsVerboseEnabled => this.IsDebugVerboseEnabled;

        public bool IsCriticalEnabled => this.IsErrorEnabled;

        public void Verbose(object message) => this.DebugVerbose(message, null);

        public void Verbose(object message, Exception exception) => this.DebugVerbose(message, exception);

        public void Critical(object message) => this.Error(message, null);

        public void Critical(object message, Exception exception) => this.Error(message, exception);

        /// <summary>
        /// The message delegate runs only when the level is enabled, so an expensive message costs
        /// nothing while that level is off. Each lazy overload checks the matching flag and then
        /// calls the eager overload.
        /// </summary>
        public void Verbose(Func<object> messageFunc, Exception exception = null) { if (this.IsVerboseEnabled) this.Verbose(messageFunc(), exception); }

        public void Debug(Func<object> messageFunc, Exception exception = null) { if (this.IsDebugEnabled) this.Debug(messageFunc(), exception); }

        public void Info(Func<object> messageFunc, Exception exception = null) { if (this.IsInfoEnabled) this.Info(messageFunc(), exception); }

        public void Warn(Func<object> messageFunc, Exception exception = null) { if (this.IsWarnEnabled) this.Warn(messageFunc(), exception); }

        public void Error(Func<object> messageFunc, Exception exception = null) { if (this.IsErrorEnabled) this.Error(messageFunc(), exception); }

        public void Critical(Func<object> messageFunc, Exception exception = null) { if (this.IsCriticalEnabled) this.Critical(messageFunc(), exception); }

        /// <summary>
        /// Any level not listed, including Error or a critical level, falls to the default branch
        /// and reports the error flag.
        /// </summary>
        public bool IsEnabled(Level level)
        {
            switch (level)
            {
                case Level.Verbose: return this.IsVerboseEnabled;
                case Level.Debug: return this.IsDebugEnabled;
                case Level.Info: return this.IsInfoEnabled;
                case Level.Warn: return this.IsWarnEnabled;
                default: return this.IsErrorEnabled;
            }
        }

        /// <summary>
        /// Only the Verbose case checks a flag here, through DebugVerbose's gate. The other cases
        /// call the write methods directly. As in IsEnabled, any unlisted level is written as an
        /// error.
        /// </summary>
        public void Log(Level level, string message, Exception exception)
        {
            switch (level)
            {
                case Level.Verbose: this.Verbose(message, exception); break;
                case Level.Debug: this.Debug(message, exception); break;
                case Level.Info: this.Info(message, exception); break;
                case Level.Warn: this.Warn(message, exception); break;
                default: this.Error(message, exception); break;
            }
        }
    }
}
