/*
 * Maps generic conversion formats, a subtype of the media conversion base, to the
 * GenericConversions table.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class GenericConversionFormatMap : EntityTypeConfiguration<DbGenericConversionFormat>
    {
        public GenericConversionFormatMap()
        {
            this.Map(c =>
            {
                c.ToTable("GenericConversions");
                // A row is read as this type when its MediaConversionType column holds 2.
                c.Requires("MediaConversionType").HasValue(2);
            });
        }
    }
}
