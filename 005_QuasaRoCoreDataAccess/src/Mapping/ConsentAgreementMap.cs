/*
 * Maps DbConsentAgreement to its table and links it to its files through a nullable
 * ConsentAgreementId on each file.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ConsentAgreementMap : EntityTypeConfiguration<DbConsentAgreement>
    {
        public ConsentAgreementMap()
        {
            this.ToTable("ConsentAgreements");
            this.HasKey(c => c.Id);
            this.HasMany(c => c.Files).WithOptional().HasForeignKey(m => m.ConsentAgreementId);
            this.Property(c => c.Id).IsRequired();
            this.Property(c => c.Name).IsRequired().HasMaxLength(255);
        }
    }
}
