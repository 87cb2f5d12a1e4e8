using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// OWIN logger factory that writes OWIN's log through the application's logging
    /// (<see cref="ValnomexLogger"/>).
    /// </summary>
    public class ValnomexLogFactory : Microsoft.Owin.Logging.ILoggerFactory
    {
        private readonly Assembly _repositoryAssembly;

        public ValnomexLogFactory(Assembly repositoryAssembly)
        {
            _repositoryAssembly = repositoryAssembly;
        }

        public Microsoft.Owin.Logging.ILogger Create(string name)
        {
            return new ValnomexLogger(_repositoryAssembly, name, GetLogLevel);
        }

        private static LogLevel GetLogLevel(TraceEventType eventType)
        {
            switch (eventType)
            {
                case TraceEventType.Critical:
                    return LogLevel.Critical;
                case TraceEventType.Error:
                    return LogLevel.Error;
                case TraceEventType.Warning:
                    return LogLevel.Warning;
                case TraceEventType.Information:
                    return LogLevel.Information;
                case TraceEventType.Verbose:
                    return LogLevel.Debug;
                default:
                    return LogLevel.Trace;
            }
        }
    }
}
