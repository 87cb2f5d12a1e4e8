using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class VaultMap : EntityTypeConfiguration<DbVault>
    {
        public VaultMap()
        {
            ToTable("Vaults");
            HasKey(v => v.VaultId);
            Property(v => v.Name).HasMaxLength(255);
            HasMany(v => v.VaultAccess).WithRequired(a => a.Vault).HasForeignKey(a => a.VaultId);
            HasMany(v => v.MetadataDefinitions).WithRequired().HasForeignKey(m => m.VaultId);
        }
    }
}
