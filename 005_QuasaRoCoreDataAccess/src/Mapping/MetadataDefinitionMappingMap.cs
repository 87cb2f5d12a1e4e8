/*
 * Maps links between metadata definitions to MetadataDefinitionMappings. The source and target ids
 * form the key, so each ordered pair is stored at most once.
 */
using System.Data.Entity.ModelConfiguration;

using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MetadataDefinitionMappingMap : EntityTypeConfiguration<DbMetadataDefinitionMapping>
    {
        public const string TableName = "MetadataDefinitionMappings";
        public MetadataDefinitionMappingMap()
        {
            ToTable(TableName);
            HasKey(a => new {a.SourceMetadataDefinitionId, a.TargetMetadataDefinitionId});
        }
    }
}
