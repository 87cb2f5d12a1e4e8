using System;
using System.Threading;

namespace QuasaRo.Common.Lib.Threading
{
	// Convenience methods to help deal with threads.
	public static class ThreadUtil
	{
		// If exceptionHandler is not null then all exception are caught (otherwise the application would be aborted).
		public static Thread StartThread(ThreadStart threadStart, Action<Exception> exceptionHandler = null)
		{
			// With a handler, exceptions escaping the thread are passed to it instead of ending
			// the process.
			if (threadStart == null)
				throw new ArgumentNullException(nameof(threadStart));

			// Catch exceptions inside the thread or the application will be aborted
			if (exceptionHandler != null)
			{
				// The original delegate is copied first so the wrapper does not call itself.
				var worker = threadStart;
				threadStart = () =>
				{
					try
					{
						worker();
					}
					catch (Exception exception)
					{
						exceptionHandler(exception);
					}
				};
			}

			Thread thread = new Thread(threadStart);
			thread.Start();
			return thread;
		}


		/// <summary>
		/// Returns true when the thread is gone or stops within five seconds after Abort, false if
		/// it is still running.
		/// </summary>
		public static bool AbortThreadIfRunning(Thread thread)
		{
			// Abort thread
			if (thread != null && thread.IsAlive)
			{
				thread.Abort();
				return thread.Join(TimeSpan.FromSeconds(5));
			}

			return true; // Thread is gone
		}
	}
}
