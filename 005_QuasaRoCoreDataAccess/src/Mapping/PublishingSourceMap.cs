/*
 * Maps publishing sources to the PublishingSources table, keyed by PublishingSourceId, with a
 * required identifier of at most 250 characters.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {
	internal class PublishingSourceMap : EntityTypeConfiguration<DbPublishingSource> {
		public PublishingSourceMap() {
			ToTable("PublishingSources");

			HasKey(x => x.PublishingSourceId);

			Property(t => t.Identifier)
				.IsRequired()
				.HasMaxLength(250);
		}
	}
}
