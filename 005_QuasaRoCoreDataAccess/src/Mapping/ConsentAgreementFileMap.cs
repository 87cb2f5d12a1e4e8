/*
 * Maps DbConsentAgreementFile to the ConsentAgreementFiles table, with the owning agreement id,
 * name, content type and last-modified time all required.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ConsentAgreementFileMap : EntityTypeConfiguration<DbConsentAgreementFile>
    {
        public ConsentAgreementFileMap()
        {
            this.ToTable("ConsentAgreementFiles");
            this.HasKey(c => c.Id);
            this.Property(c => c.ConsentAgreementId).IsRequired();
            this.Property(c => c.Name).IsRequired().HasMaxLength(255);
            this.Property(c => c.ContentType).IsRequired().HasMaxLength(255);
            this.Property(c => c.LastModified).IsRequired();
        }
    }
}
