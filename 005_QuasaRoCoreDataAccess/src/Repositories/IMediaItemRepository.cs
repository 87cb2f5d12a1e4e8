using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Threading;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.Transactions;
using QuasaRo.Core.Util;
using StructureMap;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMediaItemRepository : IIvRepositoryBase
    {
        IList<DbMediaItem> Find(FindDbMediaItemQuery query);

        void Create(DbMediaItem mediaItem);

        void Update(DbMediaItem mediaItem);

        void DeleteItems(IEnumerable<int> mediaItemIds, bool expireImmediately);

        void QueueForCleanup(int mediaItemId);

        void DeleteItemsInVault(int vaultId);

        DbMediaItem GetMediaItem(int mediaItemId, bool populateCategoriesAndMetadata = false);

        List<DbMediaItem> GetMediaItemsInVault(int vaultId);

        void UpdateVault(int mediaItemId, int vaultId);

        int RecalculateState(Jobs.IBatchJobLogger logger, ICancellationToken cancellationToken, bool warnOnUpdate);

        IList<DbMediaItem> GetDeletedMedia(int skip, int take);

        void UndeleteMedia(int id);

        Task<IList<IIndexableAsset>> ExportMediaItemIndexAsync(ExportIndexableAssetsRequest exportIndexableAssetsRequest);

        IList<IIndexableAsset> ExportMediaItemIndex(ExportIndexableAssetsRequest exportIndexableAssetsRequest);

        void CleanUpMediaItem(DeleteDbMediaItemReference mediaItemReference);

        int? GetMaxId();

        Task<Dictionary<int, int>> FindPublishedItemsAssociatedWithConsentsAsync(IEnumerable<IConsentUserAgreementKey> consentUserAgreements);

        bool IsMediaItemRemoved(int mediaItemId);

        int SearchCount(FindDbMediaItemQueryBase args);
    }
}
