/*
 * Writes log lines to a text file. GetLogger reads the file path and minimum level from the
 * configuration section's app settings on each call and fixes them in a new FileLogger, so a later
 * settings change only reaches loggers created after it. A Log call below the threshold returns at
 * once; otherwise it opens the file for append, writes one formatted line plus an optional
 * exception dump, and closes the file, all while holding one static lock.
 */
using System;
using System.IO;
using System.Threading;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Common.Lib.Logging
{
    /// <summary>
    /// Log to a text file.
    /// 
    /// Set config in the LogManagerConfigurationSection.AppSettings:
    /// - fileLogLevel
    /// - fileLogPath
    /// </summary>
    public class FileLogManager : ILogManager
    {
        public ILogger GetLogger(string name)
        {
            var logPath = LogManagerConfigurationSection.Instance.AppSettings["fileLogPath"] ?? Path.Combine(Path.GetTempPath() + "filelog.log");
            // Level.Verbose is passed to ParseValidEnum as the fallback value.
            var level = (Level) EnumUtil.ParseValidEnum(typeof(Level), LogManagerConfigurationSection.Instance.AppSettings["fileLogLevel"], Level.Verbose);
            return new FileLogger(name, logPath, level);
        }

        [Serializable]
        public class FileLogger : ILogger
        {
            /// <summary>
            /// Static, so all FileLogger instances share one lock, and writes from different
            /// loggers to the same file run one after another.
            /// </summary>
            private static readonly object WriteLock = new object();
            private readonly string _name;
            private readonly string _logPath;
            private readonly Level _logLevel;

            public FileLogger(string name, string logPath, Level logLevel)
            {
                _name = name;
                _logPath = logPath;
                _logLevel = logLevel;
            }

            public bool IsEnabled(Level level)
            {
                return level >= _logLevel;
            }

            public void Log(Level level, object message, Exception exception)
            {
                if (!IsEnabled(level)) return;

                var now = DateTime.Now;
                lock (WriteLock)
                {
                    using (var writer = File.AppendText(_logPath))
                    {
                        // Line layout: timestamp with milliseconds, upper-cased level, thread name
                        // or else managed thread id, logger name, caller type and method from
                        // ReflectionUtil, then the message.
                        writer.WriteLine("{0} {1} [{2}] [{3}] {4} - {5}",
                                         now.ToString("yyyy-MM-dd HH:mm:ss,fff"),
                                         level.ToString().ToUpper(),
                                         Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString(),
                                         _name,
                                         ReflectionUtil.GetCallerTypeMethodFullName(typeof(Log)),
                                         message);

                        if (exception != null)
                            writer.WriteLine(BaseException.ExceptionToString(exception));
                    }
                }
            }
        }
    }
}
