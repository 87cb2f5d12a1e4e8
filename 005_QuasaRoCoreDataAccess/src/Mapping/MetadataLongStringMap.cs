/*
 * Sets the maximum length of long string metadata values to int.MaxValue, which removes the
 * 250-character cap used for ordinary strings.
 */
using System.Data.Entity.ModelConfiguration;

using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MetadataLongStringMap : EntityTypeConfiguration<DbMetadataLongString>
    {
        public MetadataLongStringMap()
        {
            Property(m => m.LongStringValue).HasMaxLength(int.MaxValue);
        }
    }
}
