/*
 * Logging contracts: ILog gives per-level enabled checks and message methods, ILogManager returns
 * named ILogger instances, and Level lists severities.
 */
using System;

namespace QuasaRo.Common.Lib.Logging
{
	public interface ILog
	{
		bool IsVerboseEnabled { get; }
		bool IsDebugEnabled { get; }
		bool IsWarnEnabled { get; }
		bool IsErrorEnabled { get; }
		bool IsInfoEnabled { get; }
		bool IsCriticalEnabled { get; }

		/// <summary>
		/// These overloads take a function returning the message instead of the message itself; the
		/// exception is optional.
		/// </summary>
		void Verbose(Func<object> messageFunc, Exception exception = null);
		void Debug(Func<object> messageFunc, Exception exception = null);
		void Info(Func<object> messageFunc, Exception exception = null);
		void Warn(Func<object> messageFunc, Exception exception = null);
		void Error(Func<object> messageFunc, Exception exception = null);
		void Critical(Func<object> messageFunc, Exception exception = null);

		void Debug(object message, Exception exception);
		void Warn(object message, Exception exception);
		void Error(object message, Exception exception);
		void Critical(object message, Exception exception);
		void Verbose(object message, Exception exception);
		void Info(object message, Exception exception);
		void Debug(object message);
		void Warn(object message);
		void Error(object message);
		void Info(object message);
		void Verbose(object message);
		void Critical(object message);

		bool IsEnabled(Level level);
		void Log(Level level, string message, Exception exception);
	}

	public interface ILogManager
	{
		ILogger GetLogger(string name);
	}

	public interface ILogger
	{
		bool IsEnabled(Level level);
		/// <summary>
		/// Unlike ILog.Log, the message here is typed object rather than string.
		/// </summary>
		void Log(Level level, object message, Exception exception);
	}

	[Flags]
	public enum Level
	{
		/// <summary>
		/// Each value is a distinct power of two, so levels combine, e.g. Warn | Error is 24.
		/// </summary>
		Verbose = 1,
		Debug=2,
		Info = 4,
		Warn = 8,
		Error=16,
        Critical= 32,
		/// <summary>
		/// All equals Verbose, value 1, not the union of every level, which is 63.
		/// </summary>
		All=Verbose
	}

}
