/*
 * Caches metadata definitions and definition mappings in front of another
 * IMetadataDefinitionRepository. GetAll is held in two layers, MicroCacheFactory.Instance over
 * Cache, both under CacheKey, while per-type results and the mapping list live only in Cache.
 * Writes call the wrapped repository first and then NotifyCacheChange. CacheChanged clears
 * definition keys by prefix, and clears mapping keys on mapping events or definition deletes.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Cache;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class MetadataDefinitionCachedRepository : IvCachedRepositoryBase<IMetadataDefinitionRepository>,
        IMetadataDefinitionRepository
    {
        /// <summary>
        /// Prefix shared by the GetAll key and every per-type key. MappingCacheKey does not start
        /// with it, because after metadataDefinition one has an underscore and the other an M, so
        /// clearing this prefix leaves mappings cached.
        /// </summary>
        private const string CacheKey = "metadataDefinition__";
        private const string MappingCacheKey = "metadataDefinitionMapping__";

        public MetadataDefinitionCachedRepository(IMetadataDefinitionRepository metadataDefinitionRepository)
            : base(metadataDefinitionRepository)
        {
        }

        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            switch (type)
            {
                case CacheEventType.MetadataDefinitionUpdated:
                case CacheEventType.MetadataDefinitionDeleted:
                    // Removes the GetAll entry and every per-type entry, each of which is CacheKey
                    // followed by a type name.
                    Cache.RemoveStartsWith(CacheKey);
                    // The outer GetAll layer must be dropped too, or GetAll would keep returning
                    // the old dictionary without reaching Cache.
                    MicroCacheFactory.Instance.Invalidate(CacheKey);
                    if (type == CacheEventType.MetadataDefinitionDeleted)
                    {
                        // Deleting a definition also removes its mappings.
                        Cache.RemoveStartsWith(MappingCacheKey);
                    }
                    break;
                case CacheEventType.MetadataMappingCreated:
                case CacheEventType.MetadataMappingDeleted:
                    Cache.RemoveStartsWith(MappingCacheKey);
                    break;
            }
        }

        public virtual void Create(DbMetadataDefinition metadataDefinition)
        {
            Repository.Create(metadataDefinition);

            // The event carries the id; with MetadataDefinitionRepository wrapped, that id is set
            // by the save or copied from an identical existing definition.
            if (metadataDefinition != null)
            {
                NotifyCacheChange(CacheEventType.MetadataDefinitionUpdated, metadataDefinition.MetadataDefinitionId);
            }
        }

        public virtual void Update(DbMetadataDefinition metadataDefinition)
        {
            Repository.Update(metadataDefinition);
            if (metadataDefinition != null)
            {
                NotifyCacheChange(CacheEventType.MetadataDefinitionUpdated, metadataDefinition.MetadataDefinitionId);
            }
        }

        public virtual IDictionary<int, DbMetadataDefinition> GetAll()
        {
            // The micro cache passes its key to the factory, which reuses it for Cache, and Cache
            // in turn loads from the wrapped repository on a miss.
            return MicroCacheFactory.Instance.GetOrCreate(CacheKey, k => Cache.GetOrCreate(k, () => Repository.GetAll()));
        }

        public virtual IDictionary<int, DbMetadataDefinition> GetByMetadataDefinitionType(
            MetadataDefinitionTypes type)
        {
            // Each type has its own key, built as CacheKey plus the enum name.
            return Cache.GetOrCreate(CacheKey + type.ToString(), () => Repository.GetByMetadataDefinitionType(type));
        }

        public virtual void Delete(int metadataDefinitionId)
        {
            Repository.Delete(metadataDefinitionId);
            NotifyCacheChange(CacheEventType.MetadataDefinitionDeleted, metadataDefinitionId);
        }

        public virtual void CreateMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping)
        {
            Repository.CreateMetadataDefinitionMapping(mapping);
            // Mapping events carry no args, and CacheChanged drops the mapping list regardless.
            NotifyCacheChange(CacheEventType.MetadataMappingCreated);
        }

        public virtual IList<DbMetadataDefinitionMapping> GetAllMetadataDefinitionMappings()
        {
            // One key holds all mappings, in the order the wrapped repository returns them.
            return Cache.GetOrCreate(MappingCacheKey, () => Repository.GetAllMetadataDefinitionMappings());
        }

        public virtual void DeleteMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping)
        {
            Repository.DeleteMetadataDefinitionMapping(mapping);
            NotifyCacheChange(CacheEventType.MetadataMappingDeleted);
        }

        public virtual void DeleteMetadataDefinitionMappingWithTargetId(int targetId)
        {
            Repository.DeleteMetadataDefinitionMappingWithTargetId(targetId);
            // Reports the same event as a single delete, however many mappings were removed.
            NotifyCacheChange(CacheEventType.MetadataMappingDeleted);
        }

        /// <summary>
        /// Finds MetadataDefinition with same type and name.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="definitionType">Type</param>
        public virtual DbMetadataDefinition Find(string name, MetadataDefinitionTypes definitionType)
        {
            // No caching implemented here
            return Repository.Find(name, definitionType);
        }

    }
}
