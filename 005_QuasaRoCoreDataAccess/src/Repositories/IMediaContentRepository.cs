using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMediaContentRepository : IIvRepositoryBase
    {
        DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, PublishInfo publishInfo);

        DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, CorePublishInfo publishInfo);

        DbMediaContentReference GetMediaContentReferenceRaw(int versionId, int mediaConversionFormatId);

        void Create(DbMediaContentReference reference);

        DbMediaContentReference GetMediaContentReference(string mediaContentReferenceId);

        Dictionary<int, List<DbMediaContentReference>> GetMediaContentReferenceDictionary(IEnumerable<int> versionId, IEnumerable<int> mediaConversionFormatId);

        List<DbMediaContentReference> FindMediaContentReferences(FindMediaContentReferenceQuery query);

        IMediaStorage GetMediaStorage(int storageTypeId);

        int? GetMediaStorageTypeId(string storageType);

        int RegisterMediaStorageType(string storageType, int priority);

        void UnregisterMediaStorageType(int mediaStorageTypeId);

        IList<CorePluginInfo<IMediaStorage>> GetActiveMediaStorages();

        Dictionary<string, string> GetContentTypeDictionary();

        void SetContentTypeDefinitionMapping(string extension, string mimeType);

        void UpdateReference(DbMediaContentReference reference);

        List<DbMediaContentReference> UpdateDateModifiedOnMatchingItems(int versionId, int mediaStorageTypeId, string contentType);

        Task<IList<string>> MarkConversionsForRegenerateMediaAsync(int mediaItemId);

        void UpdateReference(string mediaContentReferenceId, Action<DbMediaContentReference> changeAction);

        List<DbMediaContentReference> GetMediaContentReferencesNotAssignedToStore(int mediaConversionFormatId);

        IList<DbMediaContentReference> GetMediaContentReferencesAssignedToStoreButNotMarkedAsStored(int mediaConversionFormatId);

        void DeleteContent(int mediaConversionFormatId);

        List<DbMediaStorageType> GetAllStorageTypes();

        IEnumerable<DeleteDbMediaItemReference> GetAllContentReferencesMarkedForDelete();

        int GetNoOfStoredItems(int mediaStorageTypeId);

        void UpdateMediaStorageType(DbMediaStorageType mediaStorageType);

        IList<DbMediaContentReference> GetMediaContentReferencesInStore(GetMediaContentReferencesInStoreRequest request);

        Task<IList<DbMediaContentReference>> GetMediaContentReferencesInStoreAsync(int mediaStorageTypeId);

        IList<DbMediaContentReference> GetMediaReferences(int versionId, IList<int> mediaFormatIds);

        IList<DbMediaContentReference> GetAllContentReferencesMarkedForRegeneration();

        bool HasContent(int mediaStorageTypeId);

        void UpdateMediaStorageSettings(int mediaStorageTypeId, string settings);

        IList<DbMediaContentReference> GetMediaReferences(int versionId);

        List<string> ChangeContentTypeForReferences(string sourceContentType, string targetContentType);
    }
}
