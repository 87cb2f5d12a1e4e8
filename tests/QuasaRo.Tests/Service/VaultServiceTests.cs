using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Tests.DataAccess;
using Xunit;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class VaultServiceTests
    {
        readonly ServiceFixture _f;

        public VaultServiceTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void VaultIsCreatedListedDeletedAndUndeleted()
        {
            var vaults = _f.Service<IVaultService>();
            var vault = vaults.Save(new Vault { Name = "Vault for test", Description = "d" }, VaultServiceSaveOptions.Vault);
            Assert.True(vault.Id > 0);

            var found = vaults.Find(new VaultQuery { Filter = new VaultFilter { Id = vault.Id } });
            Assert.Equal("Vault for test", Assert.Single(found).Name);

            vaults.Delete(vault.Id);
            Assert.Contains(vaults.GetDeletedVaults(0, 100), v => v.Id == vault.Id);

            vaults.UndeleteVault(vault.Id);
            Assert.DoesNotContain(vaults.GetDeletedVaults(0, 100), v => v.Id == vault.Id);
            Assert.Single(vaults.Find(new VaultQuery { Filter = new VaultFilter { Id = vault.Id } }));
        }
    }
}
