/*
 * Maps image conversion formats to the ImageConversions table and caps the IccProfile value at 255
 * characters.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ImageConversionFormatMap : EntityTypeConfiguration<DbImageConversionFormat>
    {
        public ImageConversionFormatMap()
        {
            this.Map(c =>
            {
                c.ToTable("ImageConversions");
                // Discriminator value 1 marks an image conversion, and the generic subtype uses 2.
                c.Requires("MediaConversionType").HasValue(1);
            });

            this.Property(c=>c.IccProfile).HasMaxLength(255);
        }
    }
}
