/*
 * Maps share items to the MediaShareItems table. The share id and item id pair is the key, so an
 * item can appear at most once in a given share.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaShareItemMap : EntityTypeConfiguration<DbMediaShareItem>
    {
        public const string TableName = "MediaShareItems";

        public MediaShareItemMap()
        {
            ToTable(TableName);
            HasKey(m => new { m.MediaShareId, m.MediaItemId });
            Property(m => m.MediaShareId).IsRequired();

            Property(m => m.MediaItemId).IsRequired();
        }
    }
}
