/*
 * Hands out Log4NetLog instances. On construction it loads log4net.config from the application
 * base directory, if that file exists, and watches it for changes. If the file is absent, no
 * configuration is loaded here.
 */
using System;
using System.IO;
using log4net.Config;

namespace QuasaRo.Common.Lib.Logging
{
    public class Log4NetLogManager : ILogManager
    {
        public Log4NetLogManager()
        {
            var log4NetFile = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "/log4net.config");
            if (log4NetFile.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(log4NetFile);
            }
        }

        public ILog GetLogger(Type type)
        {
            return new Log4NetLog(type);
        }

        public ILog GetLogger(string name)
        {
            return new Log4NetLog(name);
        }
    }
}
