/*
 * Wraps an IMediaVersionRepository and passes every read straight to it. Write methods call the
 * wrapped repository first and then raise a cache event through NotifyCacheChange, keyed by the
 * version id. The state methods raise an event only when the wrapped call returns true. Alter
 * makes no repository call and only raises an event, while Undelete and CleanUpDeleted pass
 * through without any event.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class MediaVersionCachedRepository : IvCachedRepositoryBase<IMediaVersionRepository>, IMediaVersionRepository
    {
        /// <summary>
        /// The wrapped repository goes to the base class, which exposes it as Repository.
        /// </summary>
        public MediaVersionCachedRepository(IMediaVersionRepository repository) : base(repository)
        {

        }
        /// <summary>
        /// Gets a specific version, Access is not restricted in any way.
        /// </summary>
        public virtual DbMediaVersion Get(int id, bool populateMediaItem)
        {
            return Repository.Get(id, populateMediaItem);
        }

        public virtual IList<DbMediaVersion> Get(IList<int> versionId)
        {
            return Repository.Get(versionId);
        }

        [Obsolete("Use AddState or RemoveState instead")]
        public virtual bool SetState(int id, MediaItemStates state)
        {
            // A false result means no event, so cache listeners only hear of reported changes.
            var result = Repository.SetState(id, state);
            if (result)
            {
                NotifyCacheChange(CacheEventType.VersionChange, id);
            }
            return result;
        }

        public virtual bool AddState(int id, MediaItemStates state)
        {
            var result = Repository.AddState(id, state);
            if (result)
            {
                NotifyCacheChange(CacheEventType.VersionChange, id);
            }
            return result;
        }

        public virtual bool RemoveState(int id, MediaItemStates state)
        {
            var result = Repository.RemoveState(id, state);
            if (result)
            {
                NotifyCacheChange(CacheEventType.VersionChange, id);
            }
            return result;
        }

        /// <summary>
        /// Returns the max id in the MediaVersion table
        /// </summary>
        public virtual int? GetMaxId()
        {
            return Repository.GetMaxId();
        }

        /// <summary>
        /// List a set of MediaVersion from a defined start versionId. If startVersionId is 0 the set will be the most recently added MediaVersions
        /// </summary>
        public virtual List<DbMediaVersion> List(int startVersionId, int pageSize)
        {
            return Repository.List(startVersionId, pageSize);
        }

        public virtual void Create(DbMediaVersion dbMediaVersion)
        {
            Repository.Create(dbMediaVersion);
            // The event uses dbMediaVersion.Id as it stands once the wrapped Create has returned.
            NotifyCacheChange(CacheEventType.VersionCreated, dbMediaVersion.Id);
        }

        public virtual void Update(int id, Action<DbMediaVersion> action)
        {
            // The event is raised whenever the wrapped Update returns, whatever the action
            // changed.
            Repository.Update(id, action);
            NotifyCacheChange(CacheEventType.VersionChange, id);
        }

        public virtual void Update(DbMediaVersion mediaVersion)
        {
            Repository.Update(mediaVersion);
            NotifyCacheChange(CacheEventType.VersionChange, mediaVersion.Id);
        }

        public virtual void Alter(int oldMediaVersion, int newMediaVersion)
        {
            // The event carries both ids in MediaVersionCacheArgs so listeners can move cached
            // data from the old version to the new one.
            NotifyCacheChange(CacheEventType.VersionAltered, new MediaVersionCacheArgs{OldVersionId = oldMediaVersion, NewVersionId = newMediaVersion});
        }

        public virtual List<DbMediaVersion> FindItemsWithoutContentHash(int lastMediaVersionId, int take)
        {
            return Repository.FindItemsWithoutContentHash(lastMediaVersionId, take);
        }

        public virtual void Delete(int id)
        {
            Repository.Delete(id);
            // If the wrapped Delete throws, no event is raised.
            NotifyCacheChange(CacheEventType.VersionDeleted, id);
        }

        public virtual List<DbMediaVersion> ListDeleted(bool excludeCurrentVersion, bool populateMediaItem, int skip, int take)
        {
            return Repository.ListDeleted(excludeCurrentVersion, populateMediaItem, skip, take);
        }

        public virtual void Undelete(int versionId)
        {
            // Unlike Delete, no cache event follows an undelete.
            Repository.Undelete(versionId);
        }

        public virtual void CleanUpDeleted(int versionId)
        {
            Repository.CleanUpDeleted(versionId);
        }

        public virtual IList<DbMediaVersion> FindByState(FindByStateRequest request)
        {
            return Repository.FindByState(request);
        }
   }
}
