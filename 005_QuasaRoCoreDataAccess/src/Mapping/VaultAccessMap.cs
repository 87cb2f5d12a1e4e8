using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class VaultAccessMap : EntityTypeConfiguration<DbVaultAccess>
    {
        public VaultAccessMap()
        {
            ToTable("VaultAccess");
            HasKey(a => new { a.VaultId, a.ClaimType, a.ClaimValue });
            Ignore(a => a.Role);
            Property(a => a.ClaimType).HasMaxLength(255);
            Property(a => a.ClaimValue).HasMaxLength(255);
            Property(a => a.DisplayName).HasMaxLength(255);
        }
    }
}
