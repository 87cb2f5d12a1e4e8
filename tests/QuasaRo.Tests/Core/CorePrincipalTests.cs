using System.Security.Principal;
using System.Threading;
using QuasaRo.Common.Data;
using QuasaRo.Core;
using QuasaRo.Core.Common.Security;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class CorePrincipalTests
    {
        [Fact]
        public void ImpersonatedCoreThread_RunsAsAdministrator()
        {
            var previous = Thread.CurrentPrincipal;
            try
            {
                QuasaRoCorePrincipal.ImpersonateCurrentThread();

                Assert.True(Thread.CurrentPrincipal.IsInRole("Administrator"));
                var user = Assert.IsType<CoreUser>(IvSecurity.CurrentUser);
                Assert.Equal(GlobalRoles.Administrator, user.GlobalRoles);
                Assert.Equal("QuasaRoCore", Thread.CurrentPrincipal.Identity.Name);
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        [Fact]
        public void CurrentUser_CannotBeSetOutsideARequestWithoutTheCorePrincipal()
        {
            var previous = Thread.CurrentPrincipal;
            try
            {
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone"), new string[0]);

                Assert.Throws<QuasaRoCoreException>(() => IvSecurity.CurrentUser = null);
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }
    }
}
