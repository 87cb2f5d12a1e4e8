/*
 * Maps media converter types to the MediaConverterTypes table, keyed by MediaConverterTypeId.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class MediaConverterTypeMap : EntityTypeConfiguration<DbMediaConverterType>
    {
        public MediaConverterTypeMap()
        {
            this.ToTable("MediaConverterTypes");
            this.HasKey(x => x.MediaConverterTypeId);

            this.Property(t => t.Type).HasMaxLength(2048);
            // Settings has no length limit, unlike the 2048-character Type.
            this.Property(m => m.Settings).IsMaxLength();

        }
    }
}
