/*
 * Maps the shared base of media conversion formats to the MediaConversions table, and image and
 * generic formats extend it.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class MediaConversionBaseMap : EntityTypeConfiguration<DbMediaConversionFormatBase>
    {
        public MediaConversionBaseMap()
        {
            this.ToTable("MediaConversions");

            this.Property(c => c.Id).HasColumnName("MediaConversionId");
            this.HasKey(mcb => mcb.Id);
            this.Ignore(cf => cf.MediaFormatOutputType);

            // The id is stored under the column name the subtype maps test, so its value matches
            // the subtype, 1 for image and 2 for generic.
            this.Property(c => c.MediaConversionTypeId).HasColumnName("MediaConversionType");
            this.Ignore(c => c.MediaConversionType);

            this.Property(mcb => mcb.Name).HasMaxLength(50);
            this.Property(mcb => mcb.Format).HasMaxLength(50);
            // Effects link through their MediaConversionFormatId, which is stored as
            // MediaConversionId.
            this.HasMany(mcb => mcb.Effects).WithOptional().HasForeignKey(e => e.MediaConversionFormatId);

        }
    }
}
