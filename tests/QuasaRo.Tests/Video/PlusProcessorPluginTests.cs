using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Service;
using Xunit;

namespace QuasaRo.Tests.Video
{
    /// <summary>
    /// The processor plug-in as the web host starts it: its TypeRegistrations row holds the configuration naming the
    /// processor (the stand-in), ApplicationBootstrapper's GetInstances&lt;IGenericPlugin&gt; starts it, and a media item
    /// made through the core services reaches the processor through the queued operation and ProcessQueuedOperationsJob.
    /// </summary>
    [Collection("DataAccess")]
    public sealed class PlusProcessorPluginTests : IClassFixture<PlusProcessorStandIn>, IDisposable
    {
        readonly ServiceFixture _f;
        readonly IScheduledJobEngine _engine;
        readonly PlusProcessorStandIn _processor;

        public PlusProcessorPluginTests(DataAccessFixture db, PlusProcessorStandIn processor)
        {
            _f = new ServiceFixture(db);
            _processor = processor;
            _engine = QuasaRo.Tests.Scheduler.ScheduledJobsTests.StartEngine();

            IVObjectFactory.GetInstance<ITypeRegistrationRepository>().Store(new DbTypeRegistration
            {
                Type = "QuasaRo.Core.PlusProcessorPlugin.Plugin,QuasaRo.Core.PlusProcessorPlugin",
                Configuration = JsonConvert.SerializeObject(new { ServiceUrl = processor.BaseUrl, ClientKey = "quasaro", ClientSecret = "secret", Activated = true })
            });
            CacheEventHub.Instance.Notify(this, CacheEventType.TypeRegistrationCreated);
            // ApplicationBootstrapper.StartApplication
            IVObjectFactory.GetInstance<ITypeRegistrationService>().GetInstances<IGenericPlugin>();
        }

        public void Dispose() => _engine.ShutDown();

        [Fact]
        public void NewMediaItem_IsSentToTheProcessor()
        {
            var item = _f.NewMediaItem("processed");

            var until = DateTime.UtcNow.AddSeconds(60);
            JObject change;
            while ((change = JArray.Parse(_processor.Get("/api/quasaro/change")).Cast<JObject>().FirstOrDefault(c => (int)c["id"] == item.Id)) == null && DateTime.UtcNow < until) Thread.Sleep(250);

            Assert.True(change != null, "change at the processor");
            Assert.Equal(1, (int)change["changeType"]);  // Create
            Assert.Equal(1, (int)change["objectType"]);  // Asset
        }
    }
}
