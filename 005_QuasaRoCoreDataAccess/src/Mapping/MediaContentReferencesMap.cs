using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class MediaContentReferencesMap : EntityTypeConfiguration<DbMediaContentReference>
    {
        public const string TableName = "MediaContentReferences";

        public MediaContentReferencesMap()
        {
            ToTable(TableName);
            HasKey(m => m.MediaContentReferenceId);
            Property(m => m.MediaContentReferenceId).HasMaxLength(30).HasColumnType("VARCHAR");
            Property(m => m.MediaFormatId).HasColumnName("MediaConversionId");
            Property(m => m.Name).HasMaxLength(255);
            Property(m => m.ContentType).HasMaxLength(100);
            Property(m => m.ETag).HasMaxLength(255);
            Property(m => m.MediaInformation).IsMaxLength();
            // Set by the services for one call, not stored in this table.
            Ignore(m => m.Media);
            Ignore(m => m.PublishedMedia);
            Ignore(m => m.PublishedMediaContentReferenceId);
            Ignore(m => m.PublishDetails);
            HasMany(m => m.PublishedMediaContentReferences).WithOptional(p => p.MediaContentReference).HasForeignKey(p => p.MediaContentReferenceId);
        }
    }
}
