using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using QuasaRo.Adal.Providers;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Web.Security;
using Xunit;

namespace QuasaRo.Tests.WebSecurity
{
    [Collection("WebSecurity")]
    public class AdalClientTests
    {
        [Fact]
        public async Task UserSearch_SendsAnEscapedPrefixFilter_AndGathersEveryPage()
        {
            // what the host registers when no other object cache is configured
            if (IVObjectFactory.TryGetInstance<IObjectCache>() == null)
                IVObjectFactory.Container.Configure(x => x.For<IObjectCache>().Use(HttpRuntimeObjectCache.Default));
            GraphServiceClient.Directory = new GraphDirectory { PageSize = 1 };
            GraphServiceClient.Directory.Users.Add(new User { Id = "1", DisplayName = "O'Brien, Anna" });
            GraphServiceClient.Directory.Users.Add(new User { Id = "2", DisplayName = "o'brien, Bo" });
            GraphServiceClient.Directory.Users.Add(new User { Id = "3", DisplayName = "Obrien, Carl" });
            var client = new AdalClient(new AdalConfigHelper(new SecurityManagerConnectionStringBuilder("Tenant=contoso;Wtrealm=https://quasaro.test/;ClientId=app;AppKey=secret")));

            var found = await client.FindMatchingUsersAsync("O'Brien*");

            Assert.Equal(new[] { "1", "2" }, found.Select(u => u.Id).ToArray());
        }
    }
}
