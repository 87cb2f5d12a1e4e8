using System.Data.SqlClient;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using Xunit;

namespace QuasaRo.Tests.DataAccess
{
    [Collection("DataAccess")]
    public class CachedRepositoryTests
    {
        readonly DataAccessFixture _db;

        public CachedRepositoryTests(DataAccessFixture db) { _db = db; }

        [Fact]
        public void SecondReadComesFromCacheUntilAChangeDropsIt()
        {
            var definitions = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>();
            Assert.IsAssignableFrom<CachedRepositoryBase<IMetadataDefinitionRepository>>(definitions);
            var definition = new DbMetadataDefinition { Name = "Photographer", MetadataDefinitionType = MetadataDefinitionTypes.User, MetadataType = MetadataTypes.String };
            definitions.Create(definition);
            Assert.Equal("Photographer", definitions.GetAll()[definition.MetadataDefinitionId].Name);

            // changed behind the repository's back: the cached copy is still served
            _db.Scalar("UPDATE MetadataDefinitions SET [Name] = @name WHERE MetadataDefinitionId = @id", new SqlParameter("@name", "Author"), new SqlParameter("@id", definition.MetadataDefinitionId));
            Assert.Equal("Photographer", definitions.GetAll()[definition.MetadataDefinitionId].Name);

            // a change through the repository drops the cache
            definitions.Create(new DbMetadataDefinition { Name = "Copyright", MetadataDefinitionType = MetadataDefinitionTypes.User, MetadataType = MetadataTypes.String });
            Assert.Equal("Author", definitions.GetAll()[definition.MetadataDefinitionId].Name);
        }
    }
}
