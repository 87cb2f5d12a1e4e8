using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;

namespace QuasaRo.Core.Common.Logging;

/// <summary>
/// Adapter around LogFactory. Why?
/// 
/// - We want to be able to replace the Logging implementation without
/// breaking existing code that already references the library
/// - Logfactory although typed is awkward to use, this provides a simpler and more readable API
/// </summary>
public class LogManager
{
    /// <summary>
    /// Configures QuasaRo with a logtarget which is used the first time an
    /// instance is created uisng <see cref="GetLogger(Type)"/>. This configuration must be called once
    /// at application startup so that log objects have a valid log implementation
    /// to work with.
    /// </summary>
    static public void Configure(ILoggerFactory factory)
    {
        // Null is accepted and turns logging off, since wrappers then return NullLogger;
        // DisposeQuasaRoCore relies on this.
        _factory = factory;
    }

    private static ILoggerFactory _factory;

    /// <summary>
    /// Gets an ILog instance to create logging for.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    static public ILog GetLogger(System.Type type)
    {
        // Cheap to call early: the underlying logger is only resolved on first use of Logger.
        return new LoggerWrapper(type);
    }

    /// <summary>
    /// Gets an ILog instance to create logging for.
    /// </summary>
    /// <param name="categoryName"></param>
    /// <returns></returns>
    static public ILog GetLogger(string categoryName)
    {
        return new LoggerWrapper(categoryName);
    }

    internal class LoggerWrapper : ILog
    {
        public Microsoft.Extensions.Logging.ILogger Logger
        {
            get
            {
                // Cached after the first successful creation, so a later Configure call does not
                // affect this wrapper.
                if (_logger != null) return _logger;

                // Not cached, so a wrapper created before Configure starts logging once a factory
                // is set.
                if (_factory == null)
                    return NullLogger.Instance;

                if (_type != null)
                    _logger = _factory.CreateLogger(_type);
                else if (!string.IsNullOrWhiteSpace(_categoryName))
                    _logger = _factory.CreateLogger(_categoryName);
                else
                    throw new ApplicationException("Neither Type or CategoryName has been specified, cannot Ensure logger");

                return _logger;
            }
        }
        private Microsoft.Extensions.Logging.ILogger _logger;
        private readonly Type _type;
        private readonly string _categoryName;

        public LoggerWrapper(string categoryName)
        {
            // Whitespace-only names are rejected too, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(categoryName))
                throw new ArgumentNullException(nameof(categoryName));

            _categoryName = categoryName;
        }

        public LoggerWrapper(Type type)
        {
            _type = type ?? throw new ArgumentNullException(nameof(type));
        }
    }
}
