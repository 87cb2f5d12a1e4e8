/*
 * Maps metadata definitions to the MetadataDefinitions table, with length caps on name and
 * description.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MetadataDefinitionMap : EntityTypeConfiguration<DbMetadataDefinition>
    {
        public const string TableName = "MetadataDefinitions";

        public MetadataDefinitionMap()
        {
            ToTable(TableName);
            HasKey(m => m.MetadataDefinitionId);
            // MetadataType and MetadataDefinitionType get no columns, so they are never saved or
            // queried.
            Ignore(x => x.MetadataType);
            Ignore(x => x.MetadataDefinitionType);
            Property(t => t.Name).HasMaxLength(250);
            Property(t => t.Description).HasMaxLength(2048);
        }
    }
}
