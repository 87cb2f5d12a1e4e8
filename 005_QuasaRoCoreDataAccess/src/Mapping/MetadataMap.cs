/*
 * Maps every kind of metadata to the single Metadata table and tells the subtypes apart by a
 * MetadataTypeId discriminator column. Each row must reference a definition and may reference a
 * language.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MetadataMap : EntityTypeConfiguration<DbMetadata>
    {
        public const string TableName = "Metadata";

        public MetadataMap()
        {
            ToTable(TableName);
            HasKey(m => m.MetadataId);
            // Value is not stored. The typed properties such as StringValue and DecimalValue hold
            // the data.
            Ignore(m => m.Value);
            HasOptional(m => m.Language).WithMany().HasForeignKey(m => m.LanguageId);
            HasRequired(m => m.MetadataDefinition).WithMany().HasForeignKey(m=>m.MetadataDefinitionId);
            Property(m => m.StringValue).HasMaxLength(250);

            // Discriminator values are 1 string, 2 date-time, 3 integer, 4 boolean, 5 long string
            // and 6 decimal. A row with 6 loads as DbMetadataDecimal.
            Map<DbMetadataString>(l => l.Requires("MetadataTypeId").HasValue(1));
            Map<DbMetadataLongString>(l => l.Requires("MetadataTypeId").HasValue(5));
            Map<DbMetadataDecimal>(l => l.Requires("MetadataTypeId").HasValue(6));
            Map<DbMetadataInteger>(l => l.Requires("MetadataTypeId").HasValue(3));
            Map<DbMetadataDateTime>(l => l.Requires("MetadataTypeId").HasValue(2));
            Map<DbMetadataBoolean>(l => l.Requires("MetadataTypeId").HasValue(4));
        }
    }
}
