/*
 * Wraps another IMediaContentRepository, passing most calls straight through and caching only
 * single media content references looked up by id and the content-type dictionary. Write methods
 * call the inner repository first. They then either remove a cache key directly or raise a
 * cache-change event carrying the affected id. CacheChanged turns event types into removals: an
 * event about one reference drops only that reference's key, broader events drop every key with
 * the reference prefix, and storage-type events drop the active-storage key.
 */
namespace QuasaRo.Core.DataAccess.Repositories
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Caching;
    using QuasaRo.Core.Common;
    using QuasaRo.Core.Common.DbEntities;
	using QuasaRo.Core.Common.Logging;
	using QuasaRo.Core.Common.Data;

	using QuasaRo.Core.Common.Services;
	using QuasaRo.Core.Common.Storage;
	using QuasaRo.Core.Configuration;

	internal class MediaContentCachedRepository : IvCachedRepositoryBase<IMediaContentRepository>, IMediaContentRepository
	{
		internal static readonly ILog Log = LogManager.GetLogger(typeof(MediaContentCachedRepository));

		#region Private fields 
		/// <summary>
		/// Key that CacheChanged removes when storage types are registered or updated.
		/// </summary>
		private const string ActiveMediaStorageName = "GetActiveMediaStorages";
		/// <summary>
		/// Per-reference keys are this prefix plus the reference id, so id "42" is stored as
		/// "DbMcr42". RemoveStartsWith on the prefix clears all of them at once.
		/// </summary>
		private const string DbMediaContentReferencePrefix = "DbMcr";
		/// <summary>
		/// Cleared directly by SetContentTypeDefinitionMapping rather than through a cache event.
		/// </summary>
		private const string ContentTypeDictionaryKey = "GetContentTypeDictionary";

		#endregion 

		#region Public constructors

		public MediaContentCachedRepository(IMediaContentRepository repository)
			: base(repository)
		{
		}

		#endregion 

		#region Protected methods 

		protected override void CacheChanged(object sender, CacheEventType type, object args)
		{
			switch (type)
			{
				case CacheEventType.MediaContentReferenceCreated:
				case CacheEventType.MediaContentReferenceDeleted:
				case CacheEventType.MediaContentReferenceMarkedForRegeneration:
					// Creation, deletion and regeneration marking can affect any cached reference,
					// so every prefixed key is dropped.
					this.Cache.RemoveStartsWith(MediaContentCachedRepository.DbMediaContentReferencePrefix);
					break;
				case CacheEventType.MediaContentReferenceChanged:
					// args carries the reference id, so "42" removes "DbMcr42", the key
					// GetMediaContentReference("42") uses. With null args the key is the prefix
					// alone.
					this.Cache.Remove(MediaContentCachedRepository.DbMediaContentReferencePrefix + (args != null ? args.ToString() : null));
					break;
                case CacheEventType.NewMediaStorageTypesRegistered:
                    this.Cache.Remove(MediaContentCachedRepository.ActiveMediaStorageName);
                    break;
				case CacheEventType.VersionDataChanged:
				case CacheEventType.VersionDeleted:
				case CacheEventType.MediaContentChanged:
				case CacheEventType.MediaStoragesChanged:
					// Version, content and storage changes can touch many references at once, so
					// the whole prefix is cleared instead of single ids.
					this.Cache.RemoveStartsWith(MediaContentCachedRepository.DbMediaContentReferencePrefix);
					break;
			}
		}
		#endregion 

		#region IMediaContentRepository Members

		[Obsolete("Use DbMediaContentReference GetMediaContentReference(int, int, CorePublishInfo) instead", true)]
		public virtual DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, PublishInfo publishInfo)
		{
			// The error flag on Obsolete makes compiled calls to this overload fail, and any call
			// that still reaches it throws.
			throw new QuasaRoCoreException("Method DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, PublishInfo publishInfo) is obsoleted");
		}

		public virtual DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, CorePublishInfo publishInfo)
		{
			// This lookup is not cached and goes to the inner repository each time.
			return this.Repository.GetMediaContentReference(versionId, mediaConversionFormatId, publishInfo);
		}

		public virtual DbMediaContentReference GetMediaContentReferenceRaw(int versionId, int mediaConversionFormatId)
		{
			return this.Repository.GetMediaContentReferenceRaw(versionId, mediaConversionFormatId);
		}

		public virtual void Create(DbMediaContentReference reference)
		{
			this.Repository.Create(reference);
		}

		public virtual DbMediaContentReference GetMediaContentReference(string mediaContentReferenceId)
		{
			// The inner lookup runs only on a miss. The entry then stays until CacheChanged
			// removes it by id or by prefix.
			return this.Cache.GetOrCreate(DbMediaContentReferencePrefix + mediaContentReferenceId, () => this.Repository.GetMediaContentReference(mediaContentReferenceId));
		}

		public virtual Dictionary<int, List<DbMediaContentReference>> GetMediaContentReferenceDictionary(IEnumerable<int> versionId, IEnumerable<int> mediaConversionFormatId)
		{
			return this.Repository.GetMediaContentReferenceDictionary(versionId, mediaConversionFormatId);
		}

		public virtual List<DbMediaContentReference> FindMediaContentReferences(FindMediaContentReferenceQuery query)
		{
			return this.Repository.FindMediaContentReferences(query);
		}

		[Obsolete("Use IMediaStorageService.GetMediaStorage instead")]
		public virtual IMediaStorage GetMediaStorage(int storageTypeId)
		{
			return this.Repository.GetMediaStorage(storageTypeId);
		}

		[Obsolete("Use IMediaStorageService.GetMediaStorageTypeId instead")]
		public virtual int? GetMediaStorageTypeId(string storageType)
		{
			return this.Repository.GetMediaStorageTypeId(storageType);
		}

		public virtual int RegisterMediaStorageType(string storageType, int priority)
		{
			var result = this.Repository.RegisterMediaStorageType(storageType, priority);
			// The new storage type id is passed as the event argument, and CacheChanged drops the
			// active-storage key for this event type.
			this.NotifyCacheChange(CacheEventType.NewMediaStorageTypesRegistered, result);
			return result;
		}

        public virtual void UnregisterMediaStorageType(int mediaStorageTypeId)
        {
            this.Repository.UnregisterMediaStorageType(mediaStorageTypeId);
            this.NotifyCacheChange(CacheEventType.NewMediaStorageTypesUnregistered, mediaStorageTypeId);
        }

		[Obsolete("Use IInnerMediaContentService.ActiveMediaStorages instead.")]
		public virtual IList<CorePluginInfo<IMediaStorage>> GetActiveMediaStorages()
		{
			return this.Repository.GetActiveMediaStorages();
		}

		public virtual Dictionary<string, string> GetContentTypeDictionary()
		{
			// Built from the inner repository on the first call, then served from the cache until
			// SetContentTypeDefinitionMapping removes it.
			return this.Cache.GetOrCreate(ContentTypeDictionaryKey, () => this.Repository.GetContentTypeDictionary());
		}

		public virtual void SetContentTypeDefinitionMapping(string extension, string mimeType)
		{
			this.Repository.SetContentTypeDefinitionMapping(extension, mimeType);
			// The key is removed after the write, so the next read rebuilds the dictionary with
			// the new mapping. If the write throws, the cached dictionary is kept.
			this.Cache.Remove(ContentTypeDictionaryKey);
		}

		public virtual void UpdateReference(DbMediaContentReference reference)
		{
			this.Repository.UpdateReference(reference);
			// The event needs the reference's id, so a null reference raises no event.
			if (reference != null)
			{
				this.NotifyCacheChange(CacheEventType.MediaContentReferenceChanged, reference.MediaContentReferenceId);
			}
		}

		public virtual List<DbMediaContentReference> UpdateDateModifiedOnMatchingItems(int versionId, int mediaStorageTypeId, string contentType)
		{
			var result = this.Repository.UpdateDateModifiedOnMatchingItems(versionId, mediaStorageTypeId, contentType);

			// A null result raises no events. Each returned reference raises its own event, so
			// only those references' keys are dropped.
			if (result != null)
			{
				foreach (var mediaContentReference in result)
				{
					this.NotifyCacheChange(CacheEventType.MediaContentReferenceChanged, mediaContentReference.MediaContentReferenceId);
				}
			}

			return result;
		}

		public virtual async Task<IList<string>> MarkConversionsForRegenerateMediaAsync(int mediaItemId)
		{
			var result = await this.Repository.MarkConversionsForRegenerateMediaAsync(mediaItemId);
			// Events are raised only after the awaited inner call finishes, one per returned id.
			foreach (var mediaContentReferenceId in result)
			{
				this.NotifyCacheChange(CacheEventType.MediaContentReferenceChanged, mediaContentReferenceId);
			}
			return result;
		}

		public virtual void UpdateReference(string mediaContentReferenceId, Action<DbMediaContentReference> changeAction)
		{
			this.Repository.UpdateReference(mediaContentReferenceId, changeAction);
			// The id is known before the call, so the event needs nothing back from the inner
			// repository.
			this.NotifyCacheChange(CacheEventType.MediaContentReferenceChanged, mediaContentReferenceId);
		}

		public virtual List<DbMediaContentReference> GetMediaContentReferencesNotAssignedToStore(int mediaConversionFormatId)
		{
			return this.Repository.GetMediaContentReferencesNotAssignedToStore(mediaConversionFormatId);
		}

		public virtual IList<DbMediaContentReference> GetMediaContentReferencesAssignedToStoreButNotMarkedAsStored(int mediaConversionFormatId)
		{
			return this.Repository.GetMediaContentReferencesAssignedToStoreButNotMarkedAsStored(mediaConversionFormatId);
		}

		public virtual void DeleteContent(int mediaConversionFormatId)
		{
			this.Repository.DeleteContent(mediaConversionFormatId);
		}

		public virtual List<DbMediaStorageType> GetAllStorageTypes()
		{
			return this.Repository.GetAllStorageTypes();
		}

		public virtual IEnumerable<DeleteDbMediaItemReference> GetAllContentReferencesMarkedForDelete()
		{
			return this.Repository.GetAllContentReferencesMarkedForDelete();
		}

		public virtual int GetNoOfStoredItems(int mediaStorageTypeId)
		{
			return this.Repository.GetNoOfStoredItems(mediaStorageTypeId);
		}

		public virtual void UpdateMediaStorageType(DbMediaStorageType mediaStorageType)
		{
			this.Repository.UpdateMediaStorageType(mediaStorageType);
			// Reuses the registration event type so that CacheChanged drops the active-storage
			// key.
			this.NotifyCacheChange(CacheEventType.NewMediaStorageTypesRegistered, mediaStorageType.MediaStorageTypeId);
		}

		public virtual IList<DbMediaContentReference> GetMediaContentReferencesInStore(GetMediaContentReferencesInStoreRequest request)
		{
			return this.Repository.GetMediaContentReferencesInStore(request);
		}

		public virtual Task<IList<DbMediaContentReference>> GetMediaContentReferencesInStoreAsync(int mediaStorageTypeId)
		{
			return this.Repository.GetMediaContentReferencesInStoreAsync(mediaStorageTypeId);
		}

		public virtual IList<DbMediaContentReference> GetMediaReferences(int versionId, IList<int> mediaFormatIds)
		{
			return this.Repository.GetMediaReferences(versionId, mediaFormatIds);
		}

		public virtual IList<DbMediaContentReference> GetAllContentReferencesMarkedForRegeneration()
		{
			return this.Repository.GetAllContentReferencesMarkedForRegeneration();
		}

		public virtual bool HasContent(int mediaStorageTypeId)
		{
			return this.Repository.HasContent(mediaStorageTypeId);
		}

		public virtual void UpdateMediaStorageSettings(int mediaStorageTypeId, string settings)
		{
			this.Repository.UpdateMediaStorageSettings(mediaStorageTypeId, settings);
			// Passes null because CacheChanged does not read args for this event type.
			this.NotifyCacheChange(CacheEventType.NewMediaStorageTypesRegistered, null);
		}

		public virtual IList<DbMediaContentReference> GetMediaReferences(int versionId)
		{
			return this.Repository.GetMediaReferences(versionId);
		}

		public virtual List<string> ChangeContentTypeForReferences(string sourceContentType, string targetContentType)
		{
			var changedReferences = this.Repository.ChangeContentTypeForReferences(sourceContentType, targetContentType);
			// Null or empty results are returned unchanged without raising any event.
			if (changedReferences == null || changedReferences.Count == 0)
			{
				return changedReferences;
			}

			foreach (var mcrId in changedReferences)
			{
				// Each changed id raises its own event, so ["a", "b"] drops "DbMcra" and "DbMcrb"
				// and leaves other cached references in place.
				this.NotifyCacheChange(CacheEventType.MediaContentReferenceChanged, mcrId);
			}

			return changedReferences;
		}

		#endregion 
	}
}
