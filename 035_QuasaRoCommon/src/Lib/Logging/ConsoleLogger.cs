using System;

namespace QuasaRo.Common.Lib.Logging
{
    /// <summary>
    /// Writes entries to the console: Debug and above, Verbose too when
    /// <see cref="LogManagerConfigurationSection.DebugVerbose"/> is on.
    /// </summary>
    [Serializable]
    public class ConsoleLogger : ILogger
    {
        private readonly string _name;

        public ConsoleLogger(string name)
        {
            _name = name;
        }

        public bool IsEnabled(Level level)
        {
            return level >= Level.Debug || LogManagerConfigurationSection.Instance.DebugVerbose;
        }

        public void Log(Level level, object message, Exception exception)
        {
            if (!IsEnabled(level)) return;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} {1} [{2}] - {3}", DateTime.Now, level.ToString().ToUpper(), _name, message);
            if (exception != null)
                Console.WriteLine(BaseException.ExceptionToString(exception));
        }
    }
}
