/*
 * Puts a client-side cache in front of a parser's server call, with subclasses supplying the real
 * call and the cache key. GetResultFromServer picks one of three paths on each call: bypass the
 * cache, refresh the entry, or read through the cache. The expiration policy for the given cache
 * type is read once in the constructor and applied to every entry.
 */
using System;
using System.Linq;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Query.Parser
{
    public abstract class CachedIvExpressionParser<T, TQuery, TFilter> : IvExpressionParser<T, TQuery, TFilter>
        where TQuery : IIVQuery<TFilter>, new()
        where TFilter : IIVFilter
    {
        private readonly QuasaRoClientOptions _options;

        protected CachedIvExpressionParser(QuasaRoClientOptions options, ClientCacheTypes clientCacheType, IObjectCache objectCache)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            if (objectCache == null)
            {
                throw new ArgumentNullException(nameof(objectCache));
            }

            this.CachePolicy = _options.ClientCache.GetPolicy(clientCacheType);
            this.Cache = new CacheHelper(objectCache, GetType());
        }

        private CacheHelper Cache { get; }
        protected ClientCachePolicy CachePolicy { get; }
        protected internal abstract IQueryable GetNotCachedResultFromServer(Type type);


        public override IQueryable GetResultFromServer(Type type)
        {
            // Only an explicit Disabled of true bypasses the cache, because a null ClientCache
            // makes this comparison false.
            if (_options.ClientCache?.Disabled == true)
            {
                return this.GetNotCachedResultFromServer(type);
            }

            var cacheKey = this.ConstructCacheKey(type);
            // A null or empty key from the subclass means this type is not cached, so the server
            // result is returned without being stored.
            if (string.IsNullOrEmpty(cacheKey))
            {
                return this.GetNotCachedResultFromServer(type);
            }

            // IgnoreClientCache forces a fresh server call but still writes the result back, so
            // later cached reads get the refreshed value.
            if (this.Query.IgnoreClientCache)
            {
                var queryResult = this.GetNotCachedResultFromServer(type);
                this.Cache.AddOrUpdate(cacheKey, this.CachePolicy.SlidingExpiration, this.CachePolicy.AbsoluteExpiration, queryResult);
                return queryResult;
            }
            else
            {
                // The lambda defers the server call so the cache helper decides whether it has to
                // run.
                return this.Cache.GetOrCreate(cacheKey, this.CachePolicy.SlidingExpiration, this.CachePolicy.AbsoluteExpiration, () =>
                {
                    return this.GetNotCachedResultFromServer(type);
                });
            }
        }

        protected abstract string ConstructCacheKey(Type type);
    }
}
