using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Core.PlusProcessorPlugin;
using QuasaRo.Core.PlusProcessorPlugin.Configuration;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Tests.Services;
using Xunit;

namespace QuasaRo.Tests.Video
{
    public sealed class PlusProcessorStandIn : StandIn { public PlusProcessorStandIn() : base("PlusProcessor") { } }

    public class PlusProcessorTests
    {
        [Fact]
        public void ChangedMediaItem_IsSentToTheProcessor()
        {
            using (var standIn = new PlusProcessorStandIn())
            {
                var instance = new PluginInstance(new PluginConfiguration { Activated = true, ServiceUrl = standIn.BaseUrl, ClientKey = "quasaro", ClientSecret = "secret", Debug = true });
                // The queued operation as the plug-in stores it for a stored media item, read back from its JSON.
                var queued = JsonConvert.DeserializeObject<EventArgument>(JsonConvert.SerializeObject(new EventArgument(PluginEvents.UpdateAsset, new IdArgument(42))));

                Assert.True(instance.HandleOperation(null, queued, null));

                var change = (JObject)Assert.Single(JArray.Parse(standIn.Get("/api/quasaro/change")));
                Assert.Equal(2, (int)change["changeType"]);
                Assert.Equal(1, (int)change["objectType"]);
                Assert.Equal(42, (int)change["id"]);
                Assert.True((bool)change["debugOnly"]);

                // Several items deleted at once: a change for each.
                var deleted = JsonConvert.DeserializeObject<EventArgument>(JsonConvert.SerializeObject(new EventArgument(PluginEvents.DeleteAsset, new IdArgument(new[] { 7, 8 }))));
                Assert.True(instance.HandleOperation(null, deleted, null));
                Assert.Equal(new[] { 42, 7, 8 }, JArray.Parse(standIn.Get("/api/quasaro/change")).Select(c => (int)c["id"]));

                // With the processor unreachable the row is postponed, to be sent again, not removed.
                var unreachable = new PluginInstance(new PluginConfiguration { Activated = true, ServiceUrl = "http://127.0.0.1:9/", ClientKey = "quasaro", ClientSecret = "secret" });
                Assert.Throws<QueuedOperationPostponedException>(() => unreachable.HandleOperation(null, queued, null));
            }
        }
    }
}
