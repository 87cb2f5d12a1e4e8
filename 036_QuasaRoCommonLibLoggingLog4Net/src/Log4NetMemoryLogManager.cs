/*
 * Routes log4net output into memory: the constructor attaches a MemoryAppender to the root of the
 * default repository, loggers from GetLogger write through that root, and GetEvents and Clear read
 * and reset what was captured.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace QuasaRo.Common.Lib.Logging.Log4Net
{
    public class Log4NetMemoryLogManager : ILogManager
    {
        private readonly MemoryAppender _memoryAppender;

        public Log4NetMemoryLogManager()
        {
            _memoryAppender = new MemoryAppender() { Name = "MyAppender" };
            _memoryAppender.ActivateOptions();
            var hierarchy = log4net.LogManager.GetRepository() as Hierarchy;
            hierarchy.Root.AddAppender(_memoryAppender);
            // Level All lets every event through, so nothing is filtered out before it reaches the
            // appender.
            hierarchy.Root.Level = log4net.Core.Level.All;
            hierarchy.Configured = true;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        public ILogger GetLogger(string name)
        {
            return new Log4NetLogger(name);
        }

        public void Clear()
        {
            _memoryAppender.Clear();
        }

        public LoggingEvent[] GetEvents()
        {
            return _memoryAppender.GetEvents();
        }
    }
}
