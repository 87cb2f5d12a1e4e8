/*
 * Configures how Entity Framework maps media items to the MediaItems table. Each item must belong
 * to a vault and point at a current version. It links to categories, agreements and consent user
 * agreements through join tables, and has optional share rows tied to it by item id.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaItemMap : EntityTypeConfiguration<DbMediaItem>
    {
        public const string TableName = "MediaItems";
        public MediaItemMap()
        {
            ToTable(TableName);
            HasKey(m => m.MediaItemId);
            HasRequired(m => m.Vault).WithMany().HasForeignKey(m => m.VaultId);
            // The current version is found through CurrentVersionId. This is a separate foreign
            // key from the MediaItemId that MediaVersionMap puts on each version.
            HasRequired(m => m.MediaVersion).WithMany().HasForeignKey(m => m.CurrentVersionId);
            HasMany(m => m.Categories)
                .WithMany()
                .Map(m =>
                    {
                        m.MapLeftKey("MediaItemId");
                        m.MapRightKey("CategoryId");
                        m.ToTable("MediaItemCategories");
                    });
            HasMany(m => m.Agreements)
                .WithMany()
                .Map(m =>
                {
                    m.MapLeftKey("MediaItemId");
                    m.MapRightKey("AgreementId");
                    m.ToTable("MediaItemAgreements");
                });
            HasMany(m => m.ConsentUserAgreements)
                .WithMany()
                .Map(m =>
                {
                    m.MapLeftKey("MediaItemId");
                    // There are two right-hand key columns, so each consent user agreement is
                    // identified by a user id plus agreement id pair.
                    m.MapRightKey("ConsentUserId", "ConsentAgreementId");
                    m.ToTable("MediaItemConsentUserAgreements");
                });
            HasMany(m => m.MediaShareItems).WithOptional().HasForeignKey(msi => msi.MediaItemId);
            // The database generates Version and checks it on every update. Saving a stale item
            // therefore fails with a concurrency error instead of overwriting newer data.
            Property(e => e.Version).IsConcurrencyToken().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Computed);
            Property(e => e.DeletedDate).HasColumnType("smalldatetime");
        }
    }
}
