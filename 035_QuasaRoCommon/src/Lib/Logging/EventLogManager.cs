/*
 * Turns logging calls into .NET events. Each logger from GetLogger keeps a reference to its
 * manager and raises the manager's Log event with a LogEventArgs that carries the logger name,
 * level, managed thread id, message, exception and a local timestamp. The level threshold is read
 * from the manager on every check, so changing LogLevel affects loggers that were already handed
 * out.
 */
using System;
using System.Threading;

namespace QuasaRo.Common.Lib.Logging
{
    public class EventLogManager : ILogManager
    {
        public ILogger GetLogger(string name)
        {
            return new EventLogger(this, name);
        }

        public Level LogLevel { get; set; }

        public event EventHandler<LogEventArgs> Log;

        private void OnLog(object sender, LogEventArgs args)
        {
            // Handlers are optional; with none attached the entry is dropped.
            if(Log!=null)
            {
                Log(sender, args);
            }
        }

        private class EventLogger : ILogger
        {
            private readonly EventLogManager _eventLogManager;
            private readonly string _name;

            public EventLogger(EventLogManager eventLogManager, string name)
            {
                _eventLogManager = eventLogManager;
                _name = name;
            }

            public bool IsEnabled(Level level)
            {
                // A level is enabled when it compares greater than or equal to the manager's
                // LogLevel.
                return _eventLogManager.LogLevel <= level;
            }

            public void Log(Level level, object message, Exception exception)
            {
                _eventLogManager.OnLog(this, new LogEventArgs(_name, level, 
                    Thread.CurrentThread.ManagedThreadId, message, exception));
            }
        }
    }

    [Serializable]
    public class LogEventArgs : EventArgs
    {

        public DateTime DateTime { get; private set; }

        public string Name { get; private set; }

        public int ThreadId { get; private set; }

        public Level Level { get; private set; }

        public object Message { get; private set; }

        public Exception Exception { get; private set; }

        public LogEventArgs(string name, Level level, int threadId, object message, Exception exception)
        {
            // Taken when the event args are built, in local time rather than UTC.
            DateTime = DateTime.Now;
            Name = name;
            Level = level;
            ThreadId = threadId;
            Message = message;
            Exception = exception;
        }
    }
}
