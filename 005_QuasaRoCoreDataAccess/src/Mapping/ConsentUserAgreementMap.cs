/*
 * Maps a user's acceptance of a consent agreement to the ConsentUserAgreements table using Entity
 * Framework's fluent configuration.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ConsentUserAgreementMap : EntityTypeConfiguration<DbConsentUserAgreement>
    {
        public ConsentUserAgreementMap()
        {
            this.ToTable("ConsentUserAgreements");
            // The composite key allows one row per user and agreement pair.
            this.HasKey(t => new { t.ConsentUserId, t.ConsentAgreementId });
            this.Property(t => t.DateCreated).IsRequired();
            this.Property(t => t.ValidToDate).IsOptional();
            this.Property(t => t.Status).IsRequired();
            // Both links are required, so each row needs an existing agreement and user, and their
            // ids also form the key.
            this.HasRequired(t => t.ConsentAgreement).WithMany().HasForeignKey(t=>t.ConsentAgreementId);
            this.HasRequired(t => t.ConsentUser).WithMany().HasForeignKey(t=>t.ConsentUserId);
        }
    }
}
