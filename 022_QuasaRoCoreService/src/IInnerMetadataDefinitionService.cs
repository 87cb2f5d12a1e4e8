/*
 * Extends IMetadataDefinitionService with direct access to DbMetadataDefinition entities (creation
 * and retrieval all at once, by one id, by an id list or by MetadataQuery), plus grouping and
 * intake of metadata.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    internal interface IInnerMetadataDefinitionService : IMetadataDefinitionService, IServiceBase
    {
        void CreateMetadataDefinition(DbMetadataDefinition metadataDefinition);

        IList<DbMetadataDefinition> GetAllDbMetadataDefinitions();

        DbMetadataDefinition GetDbMetadataDefinition(int metadataDefinitionId);

        IList<DbMetadataDefinition> GetDbMetadataDefinitions(IList<int> metadataDefinitionId);

        IList<DbMetadataDefinition> FindDbMetadataDefinitions(IEnumerable<MetadataQuery> query);

        /// <summary>
        /// Returns Metadata lists grouped under int keys, one per definition according to the
        /// method name, scoped by the FindContext.
        /// </summary>
        Dictionary<int, List<Metadata>> GetMetadataDictionaryByDefinition(FindContext context);

        /// <summary>
        /// Takes analyser RawMetadata as a plain sequence and returns nothing to the caller.
        /// </summary>
        void EnsureMetadataDefinition(IEnumerable<RawMetadata> rawMetadataList);
    }
}
