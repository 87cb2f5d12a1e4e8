using System;

namespace QuasaRo.Common.Lib.Logging
{
    /// <summary>
    /// Hands out loggers that write through <see cref="SystemLogManager"/>. Loggers may be created
    /// before the program sets the manager: each one looks the manager up again when it changes.
    /// </summary>
    public static class LogManager
    {
        private static ILogManager _systemLogManager;

        /// <summary>
        /// The backend all loggers write to; <see cref="ConsoleLogManager.Default"/> until set.
        /// </summary>
        public static ILogManager SystemLogManager
        {
            get { return _systemLogManager ?? ConsoleLogManager.Default; }
            set { _systemLogManager = value; }
        }

        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static ILog GetLogger(string name)
        {
            return new Log(name);
        }
    }
}
