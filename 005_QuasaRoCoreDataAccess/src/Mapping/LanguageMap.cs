/*
 * Maps languages to the Languages table, keyed by LanguageId, with language codes capped at 25
 * characters.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class LanguageMap : EntityTypeConfiguration<DbLanguage>
    {
        public LanguageMap()
        {
            this.ToTable("Languages");
            this.HasKey(l => l.LanguageId);
            this.Property(l => l.LanguageCode).HasMaxLength(25);
        }
    }
}
