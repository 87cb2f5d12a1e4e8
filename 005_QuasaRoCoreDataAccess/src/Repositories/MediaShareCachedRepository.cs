/*
 * Wraps another IMediaShareRepository and forwards every call to it as Repository. Create, Update,
 * Delete and CleanupShares then raise a cache event through NotifyCacheChange, while both Get
 * overloads pass straight through. Each event is sent only after the wrapped call returns, so a
 * call that throws sends no notification.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;


namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class MediaShareCachedRepository : IvCachedRepositoryBase<IMediaShareRepository>, IMediaShareRepository
    {
        public MediaShareCachedRepository(IMediaShareRepository repository) : base(repository) { }


        #region Create, Update, Get

        public virtual System.Collections.Generic.IList<int> Create(DbMediaShare mediaShare)
        {
            var items = Repository.Create(mediaShare);
            // Id is read after the wrapped Create has run. Creation reports MediaShareUpdated, the
            // same event Update raises.
            NotifyCacheChange(CacheEventType.MediaShareUpdated, mediaShare.Id);
            return items;
        }


        public virtual void Update(DbMediaShare mediaShare)
        {
            Repository.Update(mediaShare);
            NotifyCacheChange(CacheEventType.MediaShareUpdated, mediaShare.Id);
        }


        public virtual DbMediaShare Get(string mediaShareId)
        {
            return Repository.Get(mediaShareId);
        }


        public virtual System.Collections.Generic.IEnumerable<DbMediaShare> Get(System.Collections.Generic.IEnumerable<string> mediaShareIds)
        {
            return Repository.Get(mediaShareIds);
        }


        #endregion

        #region Delete and Cleanup


        public virtual void Delete(string mediaShareId)
        {
            Repository.Delete(mediaShareId);
            // Unlike Create and Update, this passes the string id received by the method.
            NotifyCacheChange(CacheEventType.MediaShareDeleted, mediaShareId);
        }


        public virtual System.Collections.Generic.List<int> CleanupShares()
        {
            var items = Repository.CleanupShares();
            // A single MediaShareDeleted event goes out for the whole cleanup, with -1 passed
            // where the other calls give a share id, rather than one event per returned item.
            NotifyCacheChange(CacheEventType.MediaShareDeleted, -1);
            return items;
        }


        #endregion
    }
}
