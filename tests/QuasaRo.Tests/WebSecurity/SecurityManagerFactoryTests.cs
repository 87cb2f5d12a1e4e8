using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuasaRo.Client.Extensions.DependencyInjection;
using QuasaRo.Common.Web.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Security;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using Xunit;

namespace QuasaRo.Tests.WebSecurity
{
    [Collection("WebSecurity")]
    public class SecurityManagerFactoryTests
    {
        public SecurityManagerFactoryTests()
        {
            // The web application bootstraps the core before it configures the factory.
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
            services.AddQuasaRoCommonWeb();
            services.AddQuasaRoClient();
            services.BuildServiceProvider().BootstrapQuasaRoCore();
        }

        [Fact]
        public void ConfiguredType_IsCreatedWithItsJsonConfiguration_AndServesAsClientSecurityManager()
        {
            SecurityManagerFactory.Configure(SecurityManagerFactoryConfiguration.Parse(
                "{\"type\":\"QuasaRo.Web.IdentitySecurityManager, QuasaRo.Web\",\"configuration\":\"{\\\"approveLocalUserOnRegister\\\":true}\"}"));

            var manager = Assert.IsType<IdentitySecurityManager>(SecurityManagerFactory.Instance.SecurityManager);
            Assert.True(manager.Configuration.ApproveLocalUserOnRegister);
            Assert.Same(manager, ClientSecurityManagerFactory.Instance.ClientSecurityManager);
        }

        [Fact]
        public void WithoutTypeOrConnectionString_FallsBackToMembership()
        {
            SecurityManagerFactory.Configure(null);

            Assert.IsType<MembershipSecurityManager>(SecurityManagerFactory.Instance.SecurityManager);
        }
    }
}
