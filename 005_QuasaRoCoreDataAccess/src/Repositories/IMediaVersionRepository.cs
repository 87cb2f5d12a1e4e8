using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMediaVersionRepository : IIvRepositoryBase
    {
        DbMediaVersion Get(int id, bool populateMediaItem);

        IList<DbMediaVersion> Get(IList<int> versionId);

        bool SetState(int id, MediaItemStates state);

        bool AddState(int id, MediaItemStates state);

        bool RemoveState(int id, MediaItemStates state);

        int? GetMaxId();

        List<DbMediaVersion> List(int startVersionId, int pageSize);

        void Create(DbMediaVersion dbMediaVersion);

        void Update(int id, Action<DbMediaVersion> action);

        void Update(DbMediaVersion mediaVersion);

        void Alter(int oldMediaVersion, int newMediaVersion);

        List<DbMediaVersion> FindItemsWithoutContentHash(int lastMediaVersionId, int take);

        void Delete(int id);

        List<DbMediaVersion> ListDeleted(bool excludeCurrentVersion, bool populateMediaItem, int skip, int take);

        void Undelete(int versionId);

        void CleanUpDeleted(int versionId);

        IList<DbMediaVersion> FindByState(FindByStateRequest request);
    }
}
