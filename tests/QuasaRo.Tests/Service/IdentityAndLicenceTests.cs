using System;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.License;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Tests.DataAccess;
using Xunit;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Service;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class IdentityAndLicenceTests
    {
        readonly ServiceFixture _f;

        public IdentityAndLicenceTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void IdentityIsAGlobalRoleAssignmentOfAUserName()
        {
#pragma warning disable 618
            var identities = _f.Service<IIdentityService>();
            identities.Store(new Identity("editor@example.test") { Roles = GlobalRoles.CategoryAdministrator });

            var found = Assert.Single(identities.Find(new IdentityQuery { Filter = new IdentityFilter { Name = "editor@example.test" } }));
            Assert.Equal(GlobalRoles.CategoryAdministrator, found.Roles);
#pragma warning restore 618
            var stored = _f.Service<IGlobalRoleIdentityService>().Find(new GlobalRoleIdentityQuery { Filter = new GlobalRoleIdentityFilter { ClaimType = "", ClaimValue = "editor@example.test" } });
            Assert.Equal(GlobalRoles.CategoryAdministrator, Assert.Single(stored).Roles);
        }

        [Fact]
        public void WithoutALicenceANewPublishingSourceIsRefused()
        {
            _f.Service<IGlobalRoleIdentityService>();
            var app = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            var ex = Assert.ThrowsAny<Exception>(() => app.EnsurePublishingSource("new-site.example.test"));
            Assert.NotNull(FindLicenseException(ex));
            Assert.False(app.PublishingSources.ContainsKey("new-site.example.test"));
        }

        static LicenseException FindLicenseException(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is LicenseException le) return le;
            }
            return null;
        }
    }
}
