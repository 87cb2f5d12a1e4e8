/*
 * Gives every derived server platform provider a protected logger named after the concrete runtime
 * subclass rather than this base class.
 */
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Platform {
    public abstract class CommonServerPlatformProvider : QuasaRo.Abstractions.ServerPlatformProvider {
        protected readonly ILog Log;

        protected CommonServerPlatformProvider() {
            Log = LogManager.GetLogger(GetType());
        }
    }
}
