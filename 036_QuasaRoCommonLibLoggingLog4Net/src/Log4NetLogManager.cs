/*
 * Configures log4net from an optional config file beside the application and creates a new
 * Log4NetLogger for each GetLogger call.
 */
using System.IO;
using log4net.Config;

namespace QuasaRo.Common.Lib.Logging.Log4Net
{
    public class Log4NetLogManager : ILogManager
    {
        public Log4NetLogManager()
        {
            var fileInfo = new FileInfo(System.AppDomain.CurrentDomain.BaseDirectory + "/log4net.config");
            // Without the file nothing is configured here; with it, ConfigureAndWatch also reloads
            // the settings whenever the file changes.
            if (fileInfo.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(fileInfo);
            }
        }

        public ILogger GetLogger(string name)
        {
            return new Log4NetLogger(name);
        }
    }
}
