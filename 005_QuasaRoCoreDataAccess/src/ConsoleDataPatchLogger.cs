using System;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.DataPatches;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Log output to System.Consolo.Out
    /// </summary>
    public class ConsoleDataPatchLogger : IDataPatchLogger
    {
        /// <summary>
        /// Default implementation instance
        /// </summary>
        public static readonly ConsoleDataPatchLogger Default = new ConsoleDataPatchLogger();

        /// <inheritdoc />
        void IDataPatchLogger.Log(string message)
        {
            // Each line gets the local wall-clock time (hours, minutes, seconds) and a tab before
            // the message, e.g. "14:05:09\tstarted".
            Console.WriteLine($"{DateTime.Now:HH:mm:ss}\t{message}");
        }
    }
}
