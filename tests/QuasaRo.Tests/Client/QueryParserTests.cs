using System.Linq;
using QuasaRo.Common.Data;
using Xunit;

namespace QuasaRo.Tests.Client
{
    public class QueryParserTests
    {
        [Fact]
        public void WhereWithoutServerMappingRunsOnTheFetchedDefinitions()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "[{\"Id\":1,\"SymbolKey\":\"star\"},{\"Id\":2}]");

                var definitions = api.CreateClient().Query<MetadataDefinition>().Where(x => x.HasSymbolKey()).ToList();

                Assert.Equal(1, Assert.Single(definitions).Id);
            }
        }
    }
}
