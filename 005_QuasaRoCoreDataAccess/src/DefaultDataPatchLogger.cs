using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.DataPatches;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Default implementation logs patch progress via the logging interface
    /// </summary>
    public class DefaultDataPatchLogger : IDataPatchLogger
    {
        /// <summary>
        /// Default instance of <see cref="DefaultDataPatchLogger"/>
        /// </summary>
        public static DefaultDataPatchLogger Default = new DefaultDataPatchLogger();

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DefaultDataPatchLogger));

        /// <summary>
        /// The private constructor leaves the static Default as the usual way to get an instance.
        /// </summary>
        private DefaultDataPatchLogger()
        {
        }

        void IDataPatchLogger.Log(string message)
        {
            // Every patch message goes out at Info level, whatever it says.
            Logger.Info(message);
        }
    }
}
