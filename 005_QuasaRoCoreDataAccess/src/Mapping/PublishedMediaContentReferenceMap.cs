using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class PublishedMediaContentReferenceMap : EntityTypeConfiguration<DbPublishedMediaContentReference>
    {
        public PublishedMediaContentReferenceMap()
        {
            ToTable("PublishedMediaContentReferences");
            HasKey(p => p.PublishedMediaContentReferenceId);
            Property(p => p.PublishedMediaContentReferenceId).HasMaxLength(30).HasColumnType("VARCHAR");
            Property(p => p.MediaContentReferenceId).HasMaxLength(30).HasColumnType("VARCHAR");
            Property(p => p.RedirectTo).HasMaxLength(30).HasColumnType("VARCHAR");
            Property(p => p.MediaInformation).IsMaxLength();
            Ignore(p => p.Media);
            Ignore(p => p.PublishingSourceIdentifier);
            HasRequired(p => p.PublishingSource).WithMany().HasForeignKey(p => p.PublishingSourceId);
            HasMany(p => p.PublishDetails).WithRequired(d => d.PublishedMediaContentReference).HasForeignKey(d => d.PublishedMediaContentReferenceId);
        }
    }
}
