/*
 * Maps storage types to the MediaStorageTypes table. Type is capped at 2048 characters, and
 * Settings gets the provider's maximum-length column.
 */
using System.Data.Entity.ModelConfiguration;

using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaStorageTypeMap : EntityTypeConfiguration<DbMediaStorageType>
    {
        public MediaStorageTypeMap()
        {
            ToTable("MediaStorageTypes");
            HasKey(m => m.MediaStorageTypeId);
            Property(m => m.Type).HasMaxLength(2048);
            Property(m => m.Settings).IsMaxLength();
        }
    }
}
