/*
 * Maps media versions to the MediaVersions table. Each version requires a media item through
 * MediaItemId and can have optional metadata rows and required content references.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaVersionMap : EntityTypeConfiguration<DbMediaVersion>
    {
        public const string TableName = "MediaVersions";

        public MediaVersionMap()
        {
            ToTable(TableName);
            HasKey(m => m.Id);
            HasMany(m => m.Metadata).WithOptional().HasForeignKey(md => md.VersionId);
            // Cascade delete is turned off, so deleting a version does not remove its content
            // references. Those rows must be handled before the version can go.
            HasMany(m => m.MediaContentReferences).WithRequired(mc => mc.MediaVersion).HasForeignKey(mc => mc.VersionId).WillCascadeOnDelete(false);
            HasRequired(m => m.MediaItem).WithMany().HasForeignKey(v => v.MediaItemId);
            // DuplicateVersionId exists only on the object and gets no column.
            Ignore(m => m.DuplicateVersionId);
            Property(m => m.Name).HasMaxLength(250);
            Property(m => m.CreatedBy).HasMaxLength(250);
            Property(m => m.Comment).HasMaxLength(2000);
            // As on media items, Version is computed by the database and used for optimistic
            // concurrency checks.
            Property(e => e.Version).IsConcurrencyToken().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Computed);
        }
    }
}
