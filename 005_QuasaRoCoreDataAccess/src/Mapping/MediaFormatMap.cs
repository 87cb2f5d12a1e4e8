/*
 * Maps media formats to the MediaFormats table and makes every configured property required.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class MediaFormatMap : EntityTypeConfiguration<DbMediaFormat>
    {
        public MediaFormatMap()
        {
            this.ToTable("MediaFormats");

            this.HasKey(m => m.Id);

            this.Property(m => m.Name).IsRequired().HasMaxLength(50);
            this.Property(m => m.TypeId).IsRequired();
            // Data has no length cap.
            this.Property(m => m.Data).IsMaxLength().IsRequired();
            // Hash is a fixed 32-character char column, so the database pads shorter values with
            // spaces.
            this.Property(m => m.Hash).IsFixedLength().HasColumnType("char").IsRequired().HasMaxLength(32);
        }
    }
}
