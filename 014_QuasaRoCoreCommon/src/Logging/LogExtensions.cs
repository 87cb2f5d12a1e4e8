using Microsoft.Extensions.Logging;
using System;

namespace QuasaRo.Core.Common.Logging;

/// <summary>
/// Extensions for the Log wrapper that allows a string and exception
/// </summary>
public static class LogExtensions
{

    /// <summary>
    /// Resolves the Logger property, so the first call may create the underlying logger.
    /// </summary>
    public static bool IsEnabled(this ILog log, LogLevel logLevel)
    {
        return log.Logger.IsEnabled(logLevel);
    }

    /// <summary>
    /// Controls emitting debug level messages. Used for debug-only messaging that
    /// you don't want to appear in release or live logging systems.
    /// </summary>
    /// <param name="message">Debug Message to log</param>
    public static void Debug(this ILog log, string message)
    {
        log.Logger.LogDebug(message);
    }

    /// <summary>
    /// Log a Debug message.
    /// </summary>
    /// <param name="messageFunc">The function used to return log message which is only executed if logging is active for this level.</param>
    public static void Debug(this ILog log, Func<string> messageFunc)
    {
        log.Log(LogLevel.Debug, messageFunc);
    }

    /// <summary>
    /// messageFunc runs only when the level is enabled; with no factory configured it never runs,
    /// because NullLogger disables every level.
    /// </summary>
    public static void Log(this ILog log, LogLevel logLevel, Func<string> messageFunc)
    {
        if (!log.IsEnabled(logLevel))
            return;
        // The message is passed as a format string, so braces in it are read as placeholders.
        log.Logger.Log(logLevel, messageFunc());
    }

    /// <summary>
    /// Log an message.
    /// This'll override any string based loggers with additional information.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="exception"></param>
    public static void Log(this ILog log, LogLevel logLevel, Exception exception, string message)
    {
        log.Logger.Log(logLevel, exception, message);
    }

    /// <summary>
    /// Log a Debug message and exception.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="exception"></param>
    public static void Debug(this ILog log, string message, Exception exception)
    {
        // Argument order here is message then exception, the reverse of the Log overload above.
        log.Logger.LogDebug(exception, message);
    }



    /// <summary>
    /// Logs an information message optionally with an attached exception.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="exception"></param>
    public static void Info(this ILog log, string message, Exception exception = null)
    {
        log.Logger.LogInformation(exception, message);
    }

    /// <summary>
    /// Display a more informational message optionally with an attached exception.
    /// </summary>
    /// <param name="message">Message to Display.</param>
    /// <param name="exception">Exception object that might be created. Optional. Will serialize and write the full exception list on high error modes.</param>
    public static void Verbose(this ILog log, string message, Exception exception = null)
    {
        // Verbose maps to Trace, the lowest level, not to Debug.
        log.Logger.LogTrace(exception, message);
    }

    /// <summary>
    /// Displays more verbose log information. Used for Diagnostics mode generally.
    /// </summary>
    /// <param name="messageFunc">The function used to return log message which is only executed if logging is active for this level.</param>
    public static void Verbose(this ILog log, Func<string> messageFunc)
    {
        // Lazy variant: messageFunc is skipped unless Trace is enabled.
        log.Log(LogLevel.Trace, messageFunc);
    }

    /// <summary>
    /// Warnings generally are informational messages from the app that something cannot be completed.
    /// </summary>
    /// <param name="message">Message to Display.</param>
    /// <param name="exception">Exception object that might be created. Optional. Will serialize and write the full exception list on high error modes.</param>
    public static void Warn(this ILog log, string message, Exception exception = null)
    {
        log.Logger.LogWarning(exception, message);
    }

    /// <summary>
    /// Log a warning; messageFunc runs only when Warning is enabled.
    /// </summary>
    public static void Warn(this ILog log, Func<string> messageFunc)
    {
        log.Log(LogLevel.Warning, messageFunc);
    }

    /// <summary>
    /// Used to write an error message with exception info.
    /// </summary>
    /// <param name="message">Message to display</param>
    /// <param name="exception">Exception that ocurred</param>
    public static void Error(this ILog log, string message, Exception exception = null)
    {
        log.Logger.LogError(exception, message);
    }

    /// <summary>Logs an error message using the exception text as message</summary>
    /// <param name="exception">Exception to log</param>
    public static void Error(this ILog log, Exception exception)
    {
        // Null message, so the output depends on how the provider formats a null message with an
        // exception.
        log.Logger.LogError(exception, null);
    }

    public static bool IsVerboseEnabled(this ILog log)
    {
        // Verbose corresponds to LogLevel.Trace throughout these extensions.
        return log.IsEnabled(LogLevel.Trace);
    }

    public static bool IsDebugEnabled(this ILog log)
    {
        return log.IsEnabled(LogLevel.Debug);
    }

}
