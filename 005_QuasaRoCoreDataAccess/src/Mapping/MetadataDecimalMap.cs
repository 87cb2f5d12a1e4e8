/*
 * Stores decimal metadata with 19 digits in total, 9 of them after the point, so the largest value
 * is 9999999999.999999999.
 */
using System.Data.Entity.ModelConfiguration;

using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MetadataDecimalMap : EntityTypeConfiguration<DbMetadataDecimal>
    {
        public MetadataDecimalMap()
        {
            Property(m => m.DecimalValue).HasPrecision(19,9);
        }
    }
}
