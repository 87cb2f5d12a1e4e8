using System;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using Xunit;

namespace QuasaRo.Tests.DataAccess
{
    [Collection("DataAccess")]
    public class SchemaUpdateTests
    {
        readonly DataAccessFixture _db;

        public SchemaUpdateTests(DataAccessFixture db) { _db = db; }

        [Fact]
        public void EmptyDatabaseIsUpdatedToLatestVersionWithAllDataPatches()
        {
            Assert.True(_db.Updated);
            Assert.Equal(DatabaseSchemeUpdater.LatestVersion.ToString(), _db.Scalar("SELECT [Value] FROM ApplicationSettings WHERE [Key] = 'DatabaseSchemaVersion'"));
            Assert.False(DatabaseSchemeUpdater.IsUpdateNeeded(true));
            // rows only the data patches write: 53 analyser, 58 field, 86 job, 89 content type
            Assert.NotEqual(0, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM MetadataDefinitions WHERE [Name] = 'Tags'")));
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM MediaAnalyserTypes WHERE [Type] LIKE 'QuasaRo.Core.Conversion.FfProbeAnalyser%'")));
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM ScheduledJobs WHERE [Type] LIKE 'QuasaRo.Core.Service.Jobs.CleanUpConsentUserJob%'")));
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM ContentTypeDefinitions WHERE Extension = 'ldt'")));
            // 64: the identity tables of QuasaRo.Web
            Assert.NotEqual(DBNull.Value, _db.Scalar("SELECT OBJECT_ID(N'dbo.AspNetUsers')"));
        }
    }
}
