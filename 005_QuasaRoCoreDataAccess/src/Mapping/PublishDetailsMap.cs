/*
 * Maps publish details to the PublishDetails table, keyed by Id, with required reference and data
 * columns.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {
	internal class PublishDetailsMap : EntityTypeConfiguration<DbPublishDetails> {
		public PublishDetailsMap() {
			ToTable("PublishDetails");

			HasKey(p => p.Id);

			// VARCHAR makes this a non-Unicode column of at most 30 characters.
			Property(c => c.PublishedMediaContentReferenceId)
				.IsRequired()
				.HasMaxLength(30)
				.HasColumnType("VARCHAR");

			Property(c => c.Data)
				.HasMaxLength(4000)
				.IsRequired();
		}
	}
}
