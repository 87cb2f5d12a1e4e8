/*
 * Maps the effects applied to a media conversion format to the MediaConversionEffects table.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class MediaConversionEffectMap : EntityTypeConfiguration<DbMediaConversionEffect>
    {
        public MediaConversionEffectMap()
        {
            this.ToTable("MediaConversionEffects");
            // The composite key allows one effect row per factory type for each conversion format.
            this.HasKey(m => new { m.MediaConversionFormatId,m.ConversionEffectFactoryTypeId});

            // This column is renamed to match the key column name of MediaConversions.
            this.Property(m => m.MediaConversionFormatId).HasColumnName("MediaConversionId");
            this.Property(m => m.Configuration).HasMaxLength(1073741822); //not more than 1 giga.
        }
    }
}
