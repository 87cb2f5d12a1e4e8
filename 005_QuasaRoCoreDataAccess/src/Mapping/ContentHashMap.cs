/*
 * Maps content hashes to the ContentHashes table, keyed by Id.
 */
using QuasaRo.Core.Common.DbEntities;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ContentHashMap : EntityTypeConfiguration<DbContentHash>
    {
        public ContentHashMap()
        {
            this.ToTable("ContentHashes");
            this.HasKey(c => c.Id);
            // The hash is stored as non-Unicode VARCHAR of up to 255 characters and cannot be
            // null.
            this.Property(c => c.Hash).HasMaxLength(255).IsRequired().HasColumnType("VARCHAR");
        }
    }
}
