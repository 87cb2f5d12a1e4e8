using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Service;
using QuasaRo.Tests.DataAccess;
using IVaultService = QuasaRo.Common.Services.IVaultService;
using Xunit;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class DemoAndSetupTests
    {
        readonly ServiceFixture _f;

        public DemoAndSetupTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        /// <summary>
        /// The demo set-up writes storage and converter rows by type name; the running program
        /// loads them as the built plug-in classes.
        /// </summary>
        [Fact]
        public void DemoContentJoinsItsStoragesAndConvertersToTheRunningProgram()
        {
            _f.Service<IDemoService>().SetupDemoContent();

            Assert.True(_f.Service<IVaultService>().Find(new VaultQuery()).Count >= 3);
            var app = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            var storages = app.ActiveMediaStorages.Select(s => s.Instance?.GetType()).ToList();
            Assert.Contains(typeof(QuasaRo.Core.Storage.Default.DummyMediaStorage), storages);
            Assert.Contains(typeof(QuasaRo.Core.Storage.SmallMediaStorage.SmallMediaStorage), storages);
            Assert.Contains(typeof(QuasaRo.Core.YouTube.Storage.YouTubeMediaStorage), storages);
            var converters = app.ActiveMediaConverters.Select(c => c.Instance?.GetType()).ToList();
            Assert.Contains(typeof(QuasaRo.Core.YouTube.YouTubeConverter), converters);
            Assert.Contains(typeof(QuasaRo.Core.Conversion.LeadtoolsConverter), converters);
            Assert.Contains(typeof(QuasaRo.Core.Conversion.DefaultIconConverter), converters);

            // the analysers: the rows the schema registers, and the plug-ins made of them
            var analysers = (IInnerMediaAnalyserService)_f.Service<IMediaAnalyserService>();
            Assert.Contains(analysers.GetAllDbMediaAnalysers(), a => a.Type.StartsWith("QuasaRo.Core.Conversion.FfProbeAnalyser"));
            Assert.Contains(app.ActiveMediaAnalysers, a => a.Instance is QuasaRo.Core.Conversion.FfProbeAnalyser);
        }
    }
}
