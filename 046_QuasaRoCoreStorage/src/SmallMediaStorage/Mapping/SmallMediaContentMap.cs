/*
 * Entity Framework mapping for SmallMediaContent. The reference id is the primary key, stored as a
 * VARCHAR column of at most 30 characters.
 */
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.Storage.SmallMediaStorage.Mapping
{
    public class SmallMediaContentMap : EntityTypeConfiguration<SmallMediaContent>
    {
        public SmallMediaContentMap()
        {
            // Primary Key
            HasKey(content => content.MediaContentReferenceId );

            Property(p => p.MediaContentReferenceId)
                .HasColumnType("VARCHAR")
                .HasMaxLength(30);
        }
    }
}
