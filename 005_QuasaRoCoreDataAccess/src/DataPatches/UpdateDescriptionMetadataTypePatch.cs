/*
 * Data patch version 68 makes sure a system metadata definition named Description exists with the
 * String metadata type. It looks the definition up by name and definition type, then creates it if
 * absent, or retypes and updates it if present.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess.DataPatches
{
    internal class UpdateDescriptionMetadataTypePatch : IDataPatch
    {
        public int Version => 68;

        public void Apply(IDataPatchLogger logger)
        {
            IMetadataDefinitionRepository metadataDefinitionRepository = IVObjectFactory
                .GetInstance<IMetadataDefinitionRepository>();

            // Find returns null when nothing matches and, by its contract, throws when more than
            // one record matches.
            DbMetadataDefinition metadataDefinitionRecord = metadataDefinitionRepository
                .Find("Description", MetadataDefinitionTypes.System);

            if (metadataDefinitionRecord == null)
            {
                var descriptionMetadataDefinition = new DbMetadataDefinition()
                {
                    MetadataDefinitionType = MetadataDefinitionTypes.System,
                    MetadataType = MetadataTypes.String,
                    Name = "Description"
                };

                metadataDefinitionRepository.Create(descriptionMetadataDefinition);
            }
            else
            {
                // Only the metadata type changes; the record's other fields are kept as found.
                metadataDefinitionRecord.MetadataType = MetadataTypes.String;
                metadataDefinitionRepository.Update(metadataDefinitionRecord);
            }
        }
    }
}
