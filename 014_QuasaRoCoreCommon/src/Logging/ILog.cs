using Microsoft.Extensions.Logging;

namespace QuasaRo.Core.Common.Logging
{
    /// <summary>
    /// Simple logging interface to pipe into a generic logger
    /// instance that can be wired up.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// The extension methods in LogExtensions all go through this property.
        /// </summary>
        ILogger Logger { get; }
    }
}
