/*
 * Maps the ContentTypeDefinitions table, which pairs a file extension with a content type.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ContentTypeDefinitionMap : EntityTypeConfiguration<DbContentTypeDefinition>
    {
        public ContentTypeDefinitionMap()
        {
            this.ToTable("ContentTypeDefinitions");
            // The extension is the key, so each extension can appear only once, with up to 20
            // characters.
            this.HasKey(c => c.Extension);
            this.Property(c => c.Extension).HasMaxLength(20);
            this.Property(c => c.ContentType).HasMaxLength(100);
        }
    }
}
