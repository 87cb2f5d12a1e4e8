/*
 * Maps media shares to the MediaShares table, using a VARCHAR id of up to 20 characters. Name,
 * creator and format are required, and the expiry date is optional.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaShareMap : EntityTypeConfiguration<DbMediaShare>
    {
        public MediaShareMap()
        {
            ToTable("MediaShares");
            HasKey(m => m.Id);
            Property(m => m.Id).HasMaxLength(20).IsRequired().HasColumnType("VARCHAR");
            Property(m => m.Name).HasMaxLength(255).IsRequired();
            Property(m => m.ExpiryDate).IsOptional();
            Property(m => m.CreatedBy).HasMaxLength(250).IsRequired();
            Property(m => m.MediaFormatId).IsRequired();
            // Share items point to their share through MediaShareId, which is also half of their
            // composite key.
            HasMany(m => m.Items).WithOptional().HasForeignKey(mi => mi.MediaShareId);
        }
    }
}
