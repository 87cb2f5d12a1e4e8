using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Cached repository for media formats. <see cref="IvCachedRepositoryBase"/>.
	/// </summary>
	class MediaFormatCachedRepository : IvCachedRepositoryBase<IMediaFormatRepository>, IMediaFormatRepository
	{
		public MediaFormatCachedRepository(IMediaFormatRepository repository) : base(repository)
		{
			// The local cache shares the shared cache so its status can be compared across
			// processes.
			_formatCache = new MediaFormatLocalCache(Repository, Cache);
		}
		private const string GetAllUserMediaFormatsKey = "UserFormats";
		private readonly MediaFormatLocalCache _formatCache;

		/// <summary>
		/// Runs on every change or delete, so the local list is updated and both cached derived
		/// lists are dropped; otherwise they would keep serving stale formats.
		/// </summary>
		protected override void CacheChanged(object sender, CacheEventType type, object args)
		{
			switch (type)
			{
				case CacheEventType.ItemChanged:
					_formatCache.ItemInListChanged(args as DbMediaFormat);
					Cache.Remove(GetAllUserMediaFormatsKey);
					Cache.Remove(IndexableFormatsKey);
					break;

				case CacheEventType.ItemDeleted:
					_formatCache.ItemInListDeleted();
					Cache.Remove(GetAllUserMediaFormatsKey);
					Cache.Remove(IndexableFormatsKey);
					break;
			}
		}

		/// <summary>
		/// See <see cref="IStoreRepository{T,TKey}.Store" />
		/// </summary>
		public virtual void Store(DbMediaFormat item)
		{
			Repository.Store(item);
			// A null item is passed to the repository but raises no change notice.
			if (item != null)
			{
				NotifyCacheChange(CacheEventType.ItemChanged, item);
			}
		}

		/// <summary>
		/// See <see cref="ICrudRepositoryBase{TEntity,TKey}.Delete"/>. 
		/// Notifies cache of deletion.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public virtual bool Delete(int id)
		{
			var result = Repository.Delete(id);
			if (result)
			{
				// Only a delete that actually removed a row bumps the cache version.
				NotifyCacheChange(CacheEventType.ItemDeleted, id);
			}
			return result;
		}

		/// <summary>
		/// Deletes synchronously and returns the result as a completed task.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public virtual Task<bool> DeleteAsync(int id)
		{
			return Task.FromResult(Delete(id));
		}

		/// <summary>
		/// See <see cref="ICrudRepositoryBase{TEntity,TKey}.DeleteAll"/>
		/// Notifies cache of deletion.
		/// </summary>
		public virtual void DeleteAll()
		{
			Repository.DeleteAll();
			// Null args because no single id applies; the delete handler ignores args anyway.
			NotifyCacheChange(CacheEventType.ItemDeleted, null);
		}

		/// <summary>
		/// Deletes all items and notifies cache of deletion.
		/// </summary>
		public virtual async Task DeleteAllAsync()
		{
			await Repository.DeleteAllAsync();
			NotifyCacheChange(CacheEventType.ItemDeleted, null);
		}

		/// <summary>
		/// <see cref="ICrudRepositoryBase{TEntity,TKey}.GetAll()"/>
		/// </summary>
		public virtual List<DbMediaFormat> GetAll()
		{
			return _formatCache.GetDict().Values.ToList();
		}

		/// <summary>
		/// See <see cref="ICrudRepositoryBase{TEntity,TKey}.GetById"/>
		/// </summary>
		public virtual DbMediaFormat GetById(int id)
		{
			// Served from the local dictionary; a miss falls through to the database and is added
			// locally.
			var notModifiedDict = _formatCache.GetDict();
			if (notModifiedDict.ContainsKey(id))
			{
				return notModifiedDict[id];
			}

			var newItem = Repository.GetById(id);
			if (newItem == null)
			{
				// If it's not found in the DB then don't bother to add the null value to dict
				return null;
			}

			// Adds only to this process's dictionary; other processes load it on their own miss.
			_formatCache.Add(id, newItem);
			return newItem;
		}

		/// <summary>
		/// <see cref="IMediaFormatRepository.Find"/>
		/// </summary>
		public virtual DbMediaFormat Find(DbMediaFormat format)
		{
			// Not cached; every call goes to the database.
			return Repository.Find(format);
		}

		/// <summary>
		/// <see cref="IMediaFormatRepository.GetAllUserMediaFormats" />
		/// </summary>
		public virtual List<DbMediaFormat> GetAllUserMediaFormats()
		{
			return Cache.GetOrCreate(GetAllUserMediaFormatsKey, () =>
			{
				return Repository.GetAllUserMediaFormats();
			});
		}

		/// <summary>
		/// See <see cref="IMediaFormatRepository.CleanUpDeletedContent"/>
		/// </summary>
		public virtual void CleanUpDeletedContent()
		{
			Repository.CleanUpDeletedContent();
		}

		/// <summary>
		/// <see cref="IMediaFormatRepository.GetAll(DateTime?)" />
		/// </summary>
		public virtual List<DbMediaFormat> GetAll(DateTime? modifiedSince)
		{
			// Not cached, because the local cache itself calls this to fetch recent changes.
			return Repository.GetAll(modifiedSince);
		}

		/// <summary>
		/// <see cref="IMediaFormatRepository.FormatHasMediaContentReferences"/>
		/// </summary>
		public virtual bool FormatHasMediaContentReferences(int formatId)
		{
			return Repository.FormatHasMediaContentReferences(formatId);
		}

		/// <summary>
		/// See <see cref="IMediaFormatRepository.GetIndexableFormats"/>
		/// </summary>
		public virtual IList<DbMediaFormat> GetIndexableFormats()
		{
			return Cache.GetOrCreate(IndexableFormatsKey, () =>
			{
				return Repository.GetIndexableFormats();
			});
		}
		private const string IndexableFormatsKey = "Indexable";
	}
}
