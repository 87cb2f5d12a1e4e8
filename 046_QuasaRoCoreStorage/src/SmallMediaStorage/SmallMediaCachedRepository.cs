/*
 * Puts a cache, keyed by a fixed prefix plus the reference id, in front of an
 * ISmallMediaRepository. Create, CreateOrUpdate and Delete go straight to the wrapped repository.
 * CreateOrUpdate and Delete then evict the cached entry, while Create leaves the cache untouched.
 * Read serves from the cache. On a miss it loads from the repository and caches the item with a
 * one-hour sliding expiration, but only when its content is under 150000 bytes.
 */
using System;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    public class SmallMediaCachedRepository : CachedRepositoryBase<ISmallMediaRepository>, ISmallMediaRepository
    {
        /// <summary>
        /// The parameterless constructor wraps a new database-backed SmallMediaRepository. The
        /// internal constructor lets a different repository be supplied.
        /// </summary>
        public SmallMediaCachedRepository(): this ( new SmallMediaRepository() )
        {
        }
        
        internal SmallMediaCachedRepository(ISmallMediaRepository repository): base ( repository )
        {
        }

        public void Create( SmallMediaContent data )
        {
            Repository.Create( data );
        }

        public void CreateOrUpdate( SmallMediaContent data )
        {
            Repository.CreateOrUpdate( data );
            // Evicts the cached copy so that a later Read cannot return the replaced content.
            Cache.Remove(DbMediaContentReferencePrefix + data.MediaContentReferenceId);
        }

        public void Delete(string mediaContentReferenceId)
        {
            Repository.Delete( mediaContentReferenceId );
            var cacheKey = DbMediaContentReferencePrefix + mediaContentReferenceId;
            Cache.Remove(cacheKey);
        }

        public SmallMediaContent Read(string mediaContentReferenceId)
        {
            if (mediaContentReferenceId == null)
                throw new ArgumentNullException(nameof(mediaContentReferenceId));

            var cacheKey = DbMediaContentReferencePrefix + mediaContentReferenceId;
            var smallMedia = Cache.Get( cacheKey ) as SmallMediaContent;
            if ( smallMedia == null )
            {
                smallMedia = Repository.Read( mediaContentReferenceId );
                // Items with null content or with 150000 bytes or more (a 200 KB image, for
                // example) are returned but not cached, so every read of them reaches the
                // repository.
                if ( smallMedia.Content != null && smallMedia.Content.Length < 150000 )
                    // add to cache
                    Cache.GetOrCreateSlidingCache(cacheKey, SlidingExpiration, () => smallMedia);
            }

            return smallMedia;
        }

        private const string DbMediaContentReferencePrefix = "DbSMcr";
        private static readonly TimeSpan SlidingExpiration = new TimeSpan(1, 0, 0);
    }
}
