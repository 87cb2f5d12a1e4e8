using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Manages metadata definitions.
    /// </summary>
    public interface IMetadataDefinitionService : IService
    {
        List<MetadataDefinition> Find(MetadataDefinitionQuery q);

        /// <summary>
        /// Save a metadata definition
        /// </summary>
        /// <param name="metadataDefinition">The metadata definition</param>
        /// <returns>The id of the definition</returns>
        int Save(MetadataDefinition metadataDefinition);
        void Delete(int id);
        /// <summary>
        /// Tells whether any data uses the definition.
        /// </summary>
        bool IsInUse(int metadataDefinitionId);
    }
}
