using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Local cache for media formats. Every media cache refers at least once (usually once) to media formats
	/// </summary>
	class MediaFormatLocalCache
	{
		internal static TimeSpan RedisCheckInterval { get; set; }
		static MediaFormatLocalCache()
		{
			Log = LogManager.GetLogger(typeof(MediaFormatLocalCache));
			
			// Seconds between shared-cache status checks; defaults to 60, and zero, a negative
			// value or an unparsable value other than blank... zero or negative disables
			// throttling so every call checks.
			var setting = ConfigurationManager.AppSettings["iv:MediaFormatLocalCacheRedisThrottle"];
			var throttle = 60;
			int tryParse;
			if (!string.IsNullOrWhiteSpace(setting) && int.TryParse(setting, out tryParse))
			{
				throttle = tryParse;
			}
			RedisCheckInterval = throttle > 0 ? TimeSpan.FromSeconds(throttle) : TimeSpan.Zero;
		}
		public MediaFormatLocalCache(IMediaFormatRepository repository, CacheHelper cacheHelper)
		{
			if (repository == null) throw new ArgumentNullException("repository");
			if (cacheHelper == null) throw new ArgumentNullException("cacheHelper");
			_repository = repository;
			_cacheHelper = cacheHelper;
		}
		
		private const string LocalCacheStatus = "LocalCacheStatus";
		private static readonly ILog Log;
		private readonly IMediaFormatRepository _repository;
		private readonly CacheHelper _cacheHelper;
		public static readonly object DictLock = new object();
		/// <summary>
		/// Static, so all instances in the process share one dictionary and status; guarded by
		/// DictLock for writes.
		/// </summary>
		private static volatile Dictionary<int, DbMediaFormat> _dict;
		private static volatile ListCacheStatus _dictCacheStatus;
		/// <summary>
		/// Per instance, so each instance throttles its own checks independently.
		/// </summary>
		private DateTimeOffset _redisNextTimeCheck;
		private int _noOfTimesThrottled;
		
		/// <summary>
		/// Tells wether the local list is dirty. The reason for being dirty is that the remote list has been updated.
		/// </summary>
		/// <returns></returns>
		internal bool IsDirty()
		{
			// No local copy yet, so a full load is needed regardless of throttling.
			if (_dict == null || _dictCacheStatus == null)
			{
				return true;
			}
			
			if(RedisCheckInterval > TimeSpan.Zero)
			{
				// Inside the throttle window the local copy is trusted, so changes from other
				// processes can be up to one interval late.
				if (DateTimeOffset.UtcNow < _redisNextTimeCheck)
				{
					_noOfTimesThrottled++;
					return false;
				}
				_redisNextTimeCheck = DateTimeOffset.UtcNow.Add(RedisCheckInterval);
				Log.Debug(string.Format("Redis check invoked. Throttled {0} calls to redis. Throttling calls for {1:g}", _noOfTimesThrottled, RedisCheckInterval));
				_noOfTimesThrottled = 0;
			}

			ListCacheStatus remoteCacheStatus;
			if (!_cacheHelper.TryGet(LocalCacheStatus, out remoteCacheStatus))
			{
				// failed to get remote cache status. Let's say we are dirty, just in case (like the Redis isn't working correctly)
				return _dictCacheStatus.LocalCacheDirtyOnError();
			}
			return _dictCacheStatus.IsDirty(remoteCacheStatus);
		}
		public IReadOnlyDictionary<int, DbMediaFormat> GetDict()
		{
			if (IsDirty())
			{
				PopulateLocalCache();
			}
			// Read without the lock; writers replace the dictionary with a new copy instead of
			// mutating it in place.
			return _dict;
		}
		public void Add(int id, DbMediaFormat format)
		{
			lock (DictLock)
			{
				// Assumes the dictionary is already loaded; callers reach here only after GetDict.
				if (_dict.ContainsKey(id))
				{
					// Somebody else has added this id. Don't bother with it. (_dict[id] = format didn't make sense).
					return;
				}
				var dict = new Dictionary<int, DbMediaFormat>(_dict);
				dict.Add(id, format);
				_dict = dict;
			}
		}

		/// <summary>
		/// Populates cache based on modified data in remote list - and when needed reload entire list.
		/// All methods in this class needs to call this method.
		/// </summary>
		private void PopulateLocalCache()
		{
			lock (DictLock)
			{
				// Get fresh information from Redis
				ListCacheStatus remoteCacheStatus = null;

				// each caller can get in here when the local cache is not dirty. Let's make sure that it still needs an update!
				var getNewDict = _dict == null || _dictCacheStatus == null;
				var remoteStatusLoaded = true;
				if (!getNewDict)
				{
					remoteStatusLoaded = _cacheHelper.TryGet(LocalCacheStatus, out remoteCacheStatus);
					if (remoteStatusLoaded)
					{
						if (!_dictCacheStatus.IsDirty(remoteCacheStatus))
						{
							// There is no new updates. No need for an update.
							return;
						}

						// There was actually an update and we can select which items have been modified or
						// the base version has been changed
						getNewDict = _dictCacheStatus.NeedsReload(remoteCacheStatus);
					}
					else
					{
						if (!_dictCacheStatus.LocalCacheDirtyOnError())
						{
							// If redis failed to respond in the IsDirty() function
							// then before locking we know that cache isn't dirty. But after the lock
							// it is dirty and we have no remoteCacheStatus to load. Rare but possible.
							// However a redis error in IsDirty is handled by that function and we shouldn't have
							// to do anything, but to handle that situation since we had to think that the cache
							// was dirty because of it.
							return;
						}
						// This is an extreme unlikely condition. Let's make sure that reload doesn't update Remote
						getNewDict = true;
					}
				}

				if (getNewDict)
				{
					// Reload entire dict, because either _dict == null = first time loading dict.
					// We use local variables so that the cache is populated as fast as possible
					// Also!: remoteCacheStatus == null. We need to load everything in this case. It only
					// occurs when someone manually has deleted the Remote or that the local cache is out of sync.
					Log.Verbose(string.Format("Reload Remote:{0} Local: {1} RemoteStatus: {2}", remoteCacheStatus?.ToString() ?? "null", _dictCacheStatus?.ToString() ?? "null", remoteStatusLoaded ? "OK" : "Error"));
					var formats = _repository.GetAll();
					// Max throws on an empty list, so a full reload with no formats in the
					// database fails.
					var maxModified = formats.Select(m => m.LastModified).Max();

					_dict = formats.ToDictionary(x => x.Id, x => x);
					_dictCacheStatus = new ListCacheStatus
					{
						BaseVersion = remoteCacheStatus?.BaseVersion ?? 1,
						Updated = maxModified
					};
					Log.Verbose($"Reload Remote completed: {_dictCacheStatus}");
				}
				else
				{
					// Update the existing _dict with modified from remoteCacheStatus
					Log.Verbose(string.Format("Update Remote:{0} Local: {1}", remoteCacheStatus?.ToString() ?? "null", _dictCacheStatus));
					// Fetches only formats modified since the last known time and upserts them;
					// deletions are handled by a full reload instead.
					var formats = _repository.GetAll(_dictCacheStatus.Updated);
					var dict = new Dictionary<int, DbMediaFormat>(_dict);
					DateTime? newestUpdated = null;
					foreach (var format in formats)
					{
						if (dict.ContainsKey(format.Id))
						{
							dict[format.Id] = format;
						}
						else
						{
							dict.Add(format.Id, format);
						}
						if (!newestUpdated.HasValue || format.LastModified > newestUpdated.Value)
						{
							newestUpdated = format.LastModified;
						}
					}
					// Make sure to use the remote Updated first because that is
					// what we are copying and it needs to be the same key as in remote
					// to avoid reload next time
					_dict = dict;
					_dictCacheStatus.Updated = remoteCacheStatus?.Updated ?? newestUpdated;
#pragma warning disable CS0618 // Type or member is obsolete
					_dictCacheStatus.LocalCacheUpdated = DateTime.UtcNow;
#pragma warning restore CS0618 // Type or member is obsolete
					Log.Verbose(string.Format("Update Completed: found {0} modifications. Newest item: {1} Local: {2}", formats.Count, newestUpdated?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "null", _dictCacheStatus));
				}
			}
		}

		/// <summary>
		/// Must be called after a call to _repository.Delete
		/// </summary>
		public void ItemInListDeleted()
		{
			lock (DictLock)
			{
				// The factory runs only if this call creates the entry; it decrements baseVersion
				// to 0, so a value still above 0 means an existing entry was found.
				var baseVersion = 1U;
				// a change made in this process is read at the next call, not after the throttle
				_redisNextTimeCheck = DateTimeOffset.MinValue;
				ListCacheStatus remoteCacheStatus;
				// a status made here starts above the version 1 a list loaded without one holds, so the delete reaches it
				if (_cacheHelper.TryGetOrCreate(LocalCacheStatus, () => new ListCacheStatus {BaseVersion = 1 + baseVersion--}, out remoteCacheStatus))
				{
					if (baseVersion > 0)
					{
						// we didn't insert the row obviously. So let's store the new cache status (someone else may have updated it to one version (1) as well)
						remoteCacheStatus.BaseVersion++;
						remoteCacheStatus.Updated = null;
						_cacheHelper.AddOrUpdate(LocalCacheStatus, remoteCacheStatus);
					}
					Log.Verbose($"MediaFormatDeleted. Cache BaseVersion increased: {remoteCacheStatus}");
				}
			}
		}

		/// <summary>
		/// Must be called after a call to _repository.Store. (Either new record or update).
		/// </summary>
		/// <param name="storedItem">Can be null when update is made through direct repository (<see cref="MediaFormatRepository"/>) call.
		/// For successfull call, use <see cref="MediaFormatCachedRepository.Store"/></param>
		public void ItemInListChanged(DbMediaFormat storedItem)
		{
			lock (DictLock)
			{
				// Without an item the current time is used, so other processes still see a newer
				// Updated and refresh.
				var updateTime = storedItem?.LastModified ?? DateTime.UtcNow;
				_redisNextTimeCheck = DateTimeOffset.MinValue;
				ListCacheStatus remoteCacheStatus;
				if (_cacheHelper.TryGetOrCreate(LocalCacheStatus, () => new ListCacheStatus {BaseVersion = 1, Updated = updateTime}, out remoteCacheStatus))
				{
					// Only moves Updated forward, so an older save arriving late cannot hide a
					// newer one.
					if (!remoteCacheStatus.Updated.HasValue || remoteCacheStatus.Updated.Value < updateTime)
					{
						// We didn't insert the row just now. Update the updated time
						remoteCacheStatus.Updated = updateTime;
						_cacheHelper.AddOrUpdate(LocalCacheStatus, remoteCacheStatus);
					}
					Log.Verbose($"MediaFormatStored. Cache Updated set: {remoteCacheStatus}");
				}
			}
		}
	}
}
