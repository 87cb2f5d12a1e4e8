using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class GlobalRoleIdentityMap : EntityTypeConfiguration<DbGlobalRoleIdentity>
    {
        public GlobalRoleIdentityMap()
        {
            ToTable("GlobalRoleIdentities");
            HasKey(g => new { g.ClaimType, g.ClaimValue });
            Property(g => g.ClaimType).HasMaxLength(255);
            Property(g => g.ClaimValue).HasMaxLength(255);
            Property(g => g.DisplayName).HasMaxLength(255);
        }
    }
}
