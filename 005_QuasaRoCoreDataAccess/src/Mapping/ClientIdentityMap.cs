/*
 * Maps DbClientIdentity to the ClientIdentities table, with its Id stored as the Username column.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ClientIdentityMap : EntityTypeConfiguration<DbClientIdentity>
    {
        public ClientIdentityMap()
        {
            this.ToTable("ClientIdentities");
            this.HasKey(m => m.Id);
            this.Property(m => m.Id).HasColumnName("Username").HasMaxLength(255);
            this.Property(m => m.PasswordHash).HasMaxLength(255).IsRequired();
            this.Property(m => m.ApplicationName).HasMaxLength(255);
            this.Property(m => m.Author).HasMaxLength(255);
            // IsUnicode(false) stores the URL as non-Unicode text.
            this.Property(m => m.RedirectUrl).HasMaxLength(2083).IsUnicode(false);
            // IsMaxLength leaves Config without a length cap.
            this.Property(m => m.Config).IsMaxLength();
        }
    }
}
