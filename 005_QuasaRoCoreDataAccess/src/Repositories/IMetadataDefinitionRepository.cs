using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository class for metadata value.
    /// </summary>
    public interface IMetadataDefinitionRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Creates the specified metadataDefinition.
        /// </summary>
        void Create(DbMetadataDefinition metadataDefinition);

        /// <summary>
        /// Gets all the metadata definitions defined in the system.
        /// </summary>
        /// <returns>Metadata definitions stored in the system.</returns>
        IDictionary<int, DbMetadataDefinition> GetAll();

        /// <summary>
        /// Gets all the metadata definitions defined in the system by type.
        /// </summary>
        /// <returns>Metadata definitions stored in the system by type.</returns>
        IDictionary<int, DbMetadataDefinition> GetByMetadataDefinitionType(MetadataDefinitionTypes type);
        /// <summary>
        /// Deletes the metadataDefinition with the given id.
        /// </summary>
        /// <param name="metadataDefinitionId">The id of the metatadataDefinition to be deleted.</param>
        void Delete(int metadataDefinitionId);

        /// <summary>
        /// Updates the metadataDefinition.
        /// </summary>
        void Update(DbMetadataDefinition metadataDefinition);

        /// <summary>
        /// Creates a metadata definition mapping.
        /// </summary>
        void CreateMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping);

        /// <summary>
        /// Gets all the metadata mappings defined in the system.
        /// </summary>
        /// <returns>Metadata definitions stored in the system.</returns>
        IList<DbMetadataDefinitionMapping> GetAllMetadataDefinitionMappings();

        /// <summary>
        /// Deletes a metadata mapping.
        /// </summary>
        void DeleteMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping);

        /// <summary>
        /// Deletes a metadata mapping with target id given as parameter
        /// </summary>
        /// <param name="targetId">target id for mapping</param>
        void DeleteMetadataDefinitionMappingWithTargetId(int targetId);

        /// <summary>
        /// Finds metadata definition with given name and definition type.
        /// </summary>
        /// <remarks>Only one will be returned if found. Method will throw exception if more than one is found.</remarks>
        /// <param name="name">Name of the metadata definition.</param>
        /// <param name="definitionType">Type of the metadata definition.</param>
        /// <returns>Model or null if not found.</returns>
        DbMetadataDefinition Find(string name, MetadataDefinitionTypes definitionType);
    }
}
