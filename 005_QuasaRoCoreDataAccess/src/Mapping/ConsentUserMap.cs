/*
 * Maps consent users to the ConsentUsers table, setting column lengths and which fields must be
 * present.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity.ModelConfiguration;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ConsentUserMap : EntityTypeConfiguration<DbConsentUser>
    {
        public ConsentUserMap()
        {
            this.ToTable("ConsentUsers");
            this.HasKey(c => c.Id);
            this.Property(c => c.FirstName).HasMaxLength(255);
            this.Property(c => c.LastName).HasMaxLength(255);
            // Email is the only property this map marks as required, while names and the auth
            // token are capped at 255 characters.
            this.Property(c => c.Email).IsRequired().HasMaxLength(255);
            this.Property(c => c.Comment).IsMaxLength();
            this.Property(c => c.AuthToken).HasMaxLength(255);
            this.Property(c => c.AuthTokenExpires).IsOptional();
            this.Property(c => c.Info).IsMaxLength();
            // Connects a user to its agreement rows through their ConsentUserId column.
            this.HasMany(c => c.ConsentUserAgreements).WithOptional().HasForeignKey(c=>c.ConsentUserId);
        }
    }
}
