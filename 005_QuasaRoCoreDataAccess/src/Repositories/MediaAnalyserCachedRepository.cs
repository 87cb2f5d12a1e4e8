/*
 * Wraps another IMediaAnalyserRepository and passes every call through to it, caching only the
 * active-analyser list under one key. Register and unregister write to the inner repository first
 * and then raise a cache-change event. CacheChanged drops the cached list for both of those event
 * types, so the next GetActiveMediaAnalysers call rebuilds it from the inner repository.
 */
namespace QuasaRo.Core.DataAccess.Repositories
{
	using System.Collections.Generic;

	using QuasaRo.Common.Data.Caching;
	using QuasaRo.Core.Common;
	using QuasaRo.Core.Common.Analysers;
	using QuasaRo.Core.Common.DbEntities;
	using QuasaRo.Core.Common.Data;
	using QuasaRo.Core.Common.Services;

	internal class MediaAnalyserCachedRepository : IvCachedRepositoryBase<IMediaAnalyserRepository>, IMediaAnalyserRepository
	{
		#region Private fields 

		/// <summary>
		/// GetActiveMediaAnalysers stores under this key and CacheChanged removes it, so both must
		/// use the same string or invalidation misses the entry.
		/// </summary>
		private const string MediaAnalyserCacheKey = "MediaAnalysers";

		#endregion 

		#region Public constructors

		public MediaAnalyserCachedRepository(IMediaAnalyserRepository repository)
			: base(repository)
		{
		}

		#endregion 

		#region Protected methods 

		protected override void CacheChanged(object sender, CacheEventType type, object args)
		{
			// Any other event type is ignored, so the cached list survives changes unrelated to
			// analysers.
			switch (type)
			{
				case CacheEventType.NewMediaAnalysersRegistered:
				case CacheEventType.MediaAnalysersChanged:
					this.Cache.Remove(MediaAnalyserCachedRepository.MediaAnalyserCacheKey);
					break;
			}
		}
		#endregion 

		#region IMediaAnalyserRepository Members
		public virtual void UnregisterMediaAnalyser(int mediaAnalyserTypeId)
		{
			// The write runs before the notification, so if the inner call throws, no change event
			// is raised.
			this.Repository.UnregisterMediaAnalyser(mediaAnalyserTypeId);
			this.NotifyCacheChange(CacheEventType.MediaAnalysersChanged, null);
		}

		public virtual void RegisterMediaAnalyser(DbMediaAnalyserType mediaAnalyserType)
		{
			this.Repository.RegisterMediaAnalyser(mediaAnalyserType);
			this.NotifyCacheChange(CacheEventType.NewMediaAnalysersRegistered, null);
		}

		public virtual IList<DbMediaAnalyserType> GetAllMediaAnalyserTypes()
		{
			// This list is not cached, so each call reaches the inner repository.
			return this.Repository.GetAllMediaAnalyserTypes();
		}

		[System.Obsolete("Method is removed. Use IInnerMediaAnalyseService.ActiveMediaAnalysers instead.")]
		public virtual IList<CorePluginInfo<IMediaAnalyser>> GetActiveMediaAnalysers()
		{
			// GetOrCreate runs the factory only on a miss, and the result is reused until
			// CacheChanged removes the key.
			return this.Cache.GetOrCreate(MediaAnalyserCacheKey, () => this.Repository.GetActiveMediaAnalysers());
		}

		#endregion 
	}
}
