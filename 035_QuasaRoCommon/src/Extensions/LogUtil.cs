/*
 * Gives static access to loggers. It returns a real logger only when the injected options enable
 * debug logging; in every other case callers get null and must null-check it, as MediaRenderer
 * does with Logger?. The most recently constructed instance becomes the shared one.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuasaRo.Common.Extensions
{
    public class LogUtil : IDisposable
    {
        private static LogUtil _instance;
        private readonly ILoggerFactory _loggerFactory;
        private readonly bool _enabled;

        /// <summary>
        /// Reports false both when no instance has been built yet and when the shared instance has
        /// debug logging turned off.
        /// </summary>
        public static bool Enabled => _instance?._enabled ?? false;

        public LogUtil(IOptions<Configuration.QuasaRoCommonOptions> options, ILoggerFactory loggerFactory)
        {
            _enabled = options?.Value.EnableDebugLogging ?? false;
            _loggerFactory = loggerFactory;
            // The last constructed instance replaces any earlier one. The static Logger methods
            // return null until an instance exists.
            _instance = this;
        }

        public static ILogger Logger<T>()
        {
            return _instance?.CreateLogger<T>();
        }

        public static ILogger Logger(string category)
        {
            return _instance?.CreateLogger(category);
        }

        private ILogger CreateLogger(string category)
        {
            if (!_enabled || _loggerFactory == null) return null;
            return _loggerFactory.CreateLogger(category);
        }

        private ILogger CreateLogger<T>()
        {
            if (!_enabled || _loggerFactory == null) return null;
            return _loggerFactory.CreateLogger(typeof(T));
        }

        public void Dispose()
        {
            // Clears the shared slot only if this object still occupies it, so disposing an older,
            // replaced instance leaves the newer one in place.
            if (_instance == this) _instance = null;
        }

    }
}
