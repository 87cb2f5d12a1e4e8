using QuasaRo.Common.Data.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Hands out the registered media storages (the active storages of the application instance
    /// cache) and registers storage types by type name.
    /// </summary>
    internal class MediaStorageService : ServiceBase, IInnerMediaStorageService
    {
        public MediaStorageService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual IList<StorageLicenseAgreement> GetActiveStorageLicenseAgreement()
        {
            return ApplicationInstance.ActiveMediaStorages
                .Select(s => s.Instance?.GetLicenseAgreement())
                .Where(a => a != null)
                .ToList();
        }

        public virtual StorageInfo GetStorageInfo(int mediaItemId)
        {
            // The storage of the current version's original content decides.
            var reference = MediaContentRepository.FindMediaContentReferences(new FindMediaContentReferenceQuery
            {
                MediaItemId = mediaItemId,
                MediaFormatId = ApplicationInstance.OriginalFormat.Id,
                VersionFilter = VersionFilter.Current
            }).FirstOrDefault();
            var storage = ApplicationInstance.GetStorage(reference?.MediaStorageTypeId);
            if (storage == null)
            {
                return null;
            }
            return new StorageInfo { CanDeleteContent = storage.CanDeleteContent() };
        }

        public virtual IMediaStorage GetMediaStorage(int storageTypeId)
        {
            var storage = ApplicationInstance.GetStorage(storageTypeId);
            if (storage == null)
            {
                throw new QuasaRoCoreException("No active media storage with storage type id " + storageTypeId);
            }
            return storage;
        }

        [Obsolete("QuasaRo supports multiple registrations of media storage types, this method is no longer recommended.")]
        public virtual int? GetMediaStorageTypeId(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            return ApplicationInstance.ActiveMediaStorages
                .FirstOrDefault(s => s.Instance != null && s.Instance.GetType() == type)?.Id;
        }

        public virtual void UpdateSettings(int mediaStorageTypeId, string settings)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);
            MediaContentRepository.UpdateMediaStorageSettings(mediaStorageTypeId, settings);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageModified, mediaStorageTypeId);
        }

        public virtual int RegisterMediaStorageType(string storageType, int priority)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);
            var id = MediaContentRepository.RegisterMediaStorageType(storageType, priority);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated, id);
            return id;
        }
    }
}
