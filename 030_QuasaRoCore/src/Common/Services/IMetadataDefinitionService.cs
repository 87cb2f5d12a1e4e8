/*
 * Extends the common metadata definition service with calls that return database definition
 * entities, either by type and name or for one name.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DataAccess;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The metadata definition service.
    /// </summary>
    public interface IMetadataDefinitionService : QuasaRo.Common.Services.IMetadataDefinitionService
    {
        /// <summary>
        /// The definition type is nullable, so callers can leave the type filter unset and search
        /// by name only.
        /// </summary>
        List<DbMetadataDefinition> FindDbMetadataDefinitions(MetadataDefinitionTypes? metadataDefinitionType, string name);
       
        /// <summary>
        /// Returns the DbMetadataDefinition for the given name, definition type and metadata type.
        /// </summary>
        DbMetadataDefinition EnsureMetadataDefinition(string name, MetadataDefinitionTypes definitionType, MetadataTypes type);
    }
}
