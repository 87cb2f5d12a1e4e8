using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaRo.Common.Lib.Threading
{
	/// <summary>
	/// AsyncHelper contains utility functions for executing asynchronous tasks in a synchronous manner.
	/// </summary>
	public static class AsyncHelper
	{
		/// <summary>
		/// Work is started on the default scheduler so the caller's synchronization context is not
		/// captured, which avoids a deadlock when blocking on the result.
		/// </summary>
		private static readonly TaskFactory TaskFactory = new
			TaskFactory(CancellationToken.None,
				TaskCreationOptions.None,
				TaskContinuationOptions.None,
				TaskScheduler.Default);

		/// <summary>
		/// Executes the function synchronously.
		/// </summary>
		public static void RunSync(Func<Task> func)
		{
#pragma warning disable CS0618 // warning category: deprecated
			// Wait for task to complete
			TaskFactory.StartNew(func).Unwrap().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
#pragma warning restore CS0618 // warning category: deprecated
		}

		/// <summary>
		/// Executes the func synchronously and returns result.
		/// </summary>
		public static T RunSync<T>(Func<Task<T>> func)
		{
#pragma warning disable CS0618 // warning category: deprecated
			// Wait for task to complete and return result
			return TaskFactory
				.StartNew(func)
				.Unwrap()
				.GetAwaiter()
				.GetResult();
#pragma warning restore CS0618 // warning category: deprecated
		}
	}
}
