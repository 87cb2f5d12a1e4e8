using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace QuasaRo.Common.Data.Caching
{
	/// <summary>
	/// A wrapper around the current application's (not the current HttpContext) Cache object
	/// Note that this cache container allows 'double-checked locking'
	/// </summary>
	public class HttpRuntimeObjectCache : IInProcessObjectCache
	{
		public static readonly HttpRuntimeObjectCache Default = new HttpRuntimeObjectCache();

		/// <summary>
		/// One semaphore per key, shared by all instances, so callers creating the same key run one
		/// at a time while different keys never block each other.
		/// </summary>
		private static readonly ConcurrentDictionary<string, System.Threading.SemaphoreSlim> Locks = new ConcurrentDictionary<string, System.Threading.SemaphoreSlim>();

		private static System.Threading.SemaphoreSlim GetLock(string key)
		{
			return Locks.GetOrAdd(key, k => new System.Threading.SemaphoreSlim(1));
		}

		/// <summary>
		/// Removes the entry only if it still maps to this exact semaphore, so a semaphore stored
		/// later for the same key stays in place.
		/// </summary>
		private static void TryToRemoveLock(string key, System.Threading.SemaphoreSlim sem)
		{
			System.Threading.SemaphoreSlim container;
			if (Locks.TryGetValue(key, out container) && container == sem)
			{
				System.Threading.SemaphoreSlim removedSem;
				Locks.TryRemove(key, out removedSem);
			}
		}

		/// <summary>
		/// Inserts an item into the cache and overrites an item if it exists.
		/// </summary>
		/// <param name="name">Name for the cached value</param>
		/// <param name="slidingExpiration">This time (from now) that it will be cached. Sliding expiration is relative to the last time the object was accessed through the cache. 
		/// The expiration time of this object will increase for the relative amounts of time specified since its last access. So in the case of Slinding Expiratons x amount of seconds, if you access the cache every <x seconds, the item will never expire.</param>
		/// <param name="absoluteExpiration">If absoluteExpiration is equal to System.Web.Caching.Cache.NoAbsoluteExpiration, slidingExpiration must be a No Sliding Expiration. Conversely, if slidingExpiration is equal to System.Web.Caching.Cache.NoSlidingExpiration, absoluteExpiration must be a No Absolute Expiration.</param>
		/// <param name="value">The cache value</param>
		public void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value)
		{
			// CacheHelper's sentinels are translated to System.Web's own values before Insert.
			if (slidingExpiration == CacheHelper.NoSlidingExpiration)
			{
				slidingExpiration = System.Web.Caching.Cache.NoSlidingExpiration;
			}

			if (absoluteExpiration == CacheHelper.NoAbsoluteExpiration)
			{
				absoluteExpiration = System.Web.Caching.Cache.NoAbsoluteExpiration;
			}

			// Insert overwrites any existing entry under this name; no dependency and no removal
			// callback.
			HttpRuntime.Cache.Insert(name, value, null, absoluteExpiration, slidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
		}

		public void Remove(string name)
		{
			HttpRuntime.Cache.Remove(name);
		}

		public void RemoveStartsWith(string value)
		{
			// Keys are copied with ToList before removing, so the cache is not modified while it
			// is being enumerated. This acts on the process-wide HttpRuntime.Cache, so matching
			// entries added by other code are removed too.
			foreach (var key in HttpRuntime.Cache.Cast<DictionaryEntry>().Select(e => e.Key).Cast<string>().Where(s => s.StartsWith(value)).ToList())
			{
				Remove(key);
			}
		}

		public static void ClearAll()
		{
			Default.RemoveStartsWith(string.Empty);
		}

		/// <summary>
		/// Always returns true; value is null or default when nothing was cached and createAction
		/// returned null.
		/// </summary>
		public bool TryGetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction, out T value)
		{
			value = GetOrCreate(name, slidingExpirationFunc, absoluteExpirationFunc, createAction);
			return true;
		}

		public async Task<T> GetOrCreateAsync<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<Task<T>> createAction)
		{
			using (var cacheRecord = CacheStatCounter.Instance.Record(GetType(), name))
			{
				var containerObj = HttpRuntime.Cache.Get(name);

				T container;
				if (containerObj != null)
				{
					// Throws InvalidCastException if a different type is stored under this name.
					container = (T)containerObj;
					cacheRecord.IsHit = true;

					var expiration = CacheHelper.NoSlidingExpiration;
					if (slidingExpirationFunc != null)
					{
						expiration = slidingExpirationFunc(container);
					}

					// A hit with a sliding expiry re-inserts the entry to restart the window. The
					// re-insert has no absolute expiry, so any absolute expiry set at creation is
					// replaced.
					if (expiration != CacheHelper.NoSlidingExpiration)
						Replace(name, expiration, CacheHelper.NoAbsoluteExpiration, container);

					return container;
				}

				var nameLock = GetLock(name);
				await nameLock.WaitAsync().ConfigureAwait(false);
				try
				{
					// Checked again under the lock because another caller may have created the
					// value while this one waited.
					containerObj = HttpRuntime.Cache.Get(name);
					if (containerObj != null)
					{
						container = (T)containerObj;
						cacheRecord.IsHit = true;

						var expiration = CacheHelper.NoSlidingExpiration;
						if (slidingExpirationFunc != null)
						{
							expiration = slidingExpirationFunc(container);
						}

						if (expiration != CacheHelper.NoSlidingExpiration)
							Replace(name, expiration, CacheHelper.NoAbsoluteExpiration, container);
					}
					else
					{
						// If createAction throws, the finally block still releases the lock and
						// nothing is cached. A null result is not stored, so the next call tries
						// to create it again.
						container = await createAction().ConfigureAwait(false);
						if (container != null)
						{
							var expiration = CacheHelper.NoSlidingExpiration;
							if (slidingExpirationFunc != null)
							{
								expiration = slidingExpirationFunc(container);
							}

							var absExpiration = CacheHelper.NoAbsoluteExpiration;
							if (absoluteExpirationFunc != null)
							{
								absExpiration = absoluteExpirationFunc(container);
							}

							Replace(name, expiration, absExpiration, container);
						}
					}
				}
				finally
				{
					nameLock.Release();
				}

				// Runs only after Release, so the semaphore is not dropped from the dictionary
				// while this caller still holds it.
				TryToRemoveLock(name, nameLock);
				return container;
			}
		}


		/// <summary>
		/// Synchronous twin of GetOrCreateAsync; keep both in step when changing hit, expiry or
		/// locking rules.
		/// </summary>
		public T GetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction)
		{
			using (var cacheRecord = CacheStatCounter.Instance.Record(GetType(), name))
			{
				var containerObj = HttpRuntime.Cache.Get(name);

				T container;
				if (containerObj != null)
				{
					container = (T)containerObj;
					cacheRecord.IsHit = true;

					var expiration = CacheHelper.NoSlidingExpiration;
					if (slidingExpirationFunc != null)
					{
						expiration = slidingExpirationFunc(container);
					}

					if (expiration != CacheHelper.NoSlidingExpiration)
						Replace(name, expiration, CacheHelper.NoAbsoluteExpiration, container);

					return container;
				}

				var nameLock = GetLock(name);
				nameLock.Wait();
				try
				{
					containerObj = HttpRuntime.Cache.Get(name);
					if (containerObj != null)
					{
						container = (T)containerObj;
						cacheRecord.IsHit = true;

						var expiration = CacheHelper.NoSlidingExpiration;
						if (slidingExpirationFunc != null)
						{
							expiration = slidingExpirationFunc(container);
						}

						if (expiration != CacheHelper.NoSlidingExpiration)
							Replace(name, expiration, CacheHelper.NoAbsoluteExpiration, container);
					}
					else
					{
						container = createAction();
						if (container != null)
						{
							var expiration = CacheHelper.NoSlidingExpiration;
							if (slidingExpirationFunc != null)
							{
								expiration = slidingExpirationFunc(container);
							}

							var absExpiration = CacheHelper.NoAbsoluteExpiration;
							if (absoluteExpirationFunc != null)
							{
								absExpiration = absoluteExpirationFunc(container);
							}

							Replace(name, expiration, absExpiration, container);
						}
					}
				}
				finally
				{
					nameLock.Release();
				}

				TryToRemoveLock(name, nameLock);
				return container;
			}
		}

		public bool TryGet(string name, out object value)
		{
			value = Get(name);
			return true;
		}

		/// <summary>
		/// Returns null on a miss, and the hit counter records it as a miss.
		/// </summary>
		public object Get(string name)
		{
			using (var cacheRecord = CacheStatCounter.Instance.Record(GetType(), name))
			{
				var containerObj = HttpRuntime.Cache.Get(name);
				cacheRecord.IsHit = containerObj != null;

				return containerObj;
			}
		}

	}
}
