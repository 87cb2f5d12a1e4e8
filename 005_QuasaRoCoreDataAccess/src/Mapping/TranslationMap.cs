/*
 * Maps translated text to the Translations table, with a required value of unlimited length.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {
	internal class TranslationMap : EntityTypeConfiguration<DbTranslation> {
		public TranslationMap() {
			ToTable("Translations");
			// Composite key: a Key can appear once per Lang, such as one row for a key in each of
			// two languages.
			HasKey(c => new {c.Key, c.Lang});

			Property(c => c.Key).HasMaxLength(255).IsRequired();
			Property(c => c.Lang).HasMaxLength(10).IsRequired();
			Property(c => c.Value).IsMaxLength().IsRequired();
		}
	}
}
