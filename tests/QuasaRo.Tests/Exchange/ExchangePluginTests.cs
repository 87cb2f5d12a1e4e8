using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.Threading;
using Microsoft.Owin.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.CorePlugin;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.DataExchangePlugin.AdminService;
using QuasaRo.Core.DataExchangePlugin.Util;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Windows;
using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.DataExchange.Common.Messages;
using QuasaRo.DataExchange.Common.Util;
using QuasaRo.Stubs.ServiceBus;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Service;
using QuasaRo.Tests.Services;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaService = QuasaRo.Common.Services.IMediaService;
using IMediaVersionService = QuasaRo.Common.Services.IMediaVersionService;
using IMetadataDefinitionService = QuasaRo.Common.Services.IMetadataDefinitionService;
using IVaultService = QuasaRo.Common.Services.IVaultService;

namespace QuasaRo.Tests.Exchange
{
    public sealed class DataExchangeHubStandIn : StandIn
    {
        public DataExchangeHubStandIn() : base("DataExchangeHub") { }

        public string AdminServiceUrl => BaseUrl.Replace("http://", "https://") + "/AdminService.asmx";
    }

    /// <summary>
    /// The data-exchange (008) and PIM (006) plug-ins as the web host starts them: their rows in TypeRegistrations hold
    /// the JSON configuration naming the hub's AdminService (the stand-in), ITypeRegistrationService.GetInstances
    /// creates and initializes them, they fetch their remote configuration from the hub and listen on its queues
    /// (the Service Bus stand-in), and ProcessQueuedOperationsJob hands their queued operations back to them.
    /// </summary>
    [Collection("DataAccess")]
    public sealed class ExchangePluginTests : IClassFixture<DataExchangeHubStandIn>, IDisposable
    {
        const string DiskStorage = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
        const string Bus = "Endpoint=sb://127.0.0.1/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=c3RhbmQtaW4=;EntityPath=";

        static readonly object Lock = new object();
        static bool _started;
        static int _vaultItemId, _tieId, _tieFirstVersionId, _productNumberId, _colourId, _productNameId, _titleId;
        static readonly Dictionary<int, MetadataDefinition> Definitions = new Dictionary<int, MetadataDefinition>();
        static readonly ConcurrentQueue<string> ToHub = new ConcurrentQueue<string>(), ToPim = new ConcurrentQueue<string>();

        readonly ServiceFixture _f;
        readonly IScheduledJobEngine _engine;

        public ExchangePluginTests(DataAccessFixture db, DataExchangeHubStandIn hub)
        {
            _f = new ServiceFixture(db);
            IVObjectFactory.Container.Configure(x =>
            {
                x.For<IScheduledJobEngine>().Use(new HangfireScheduledJobEngine());
                x.For<IScheduledJobHelper>().Use<ScheduledJobHelper>().Singleton();
                x.For<IDistributedLockFactory>().Use(new HangfireDistributedLockFactory());
            });
            IVObjectFactory.GetInstance<IScheduledJobHelper>().Start(new AppBuilder());
            _engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
            lock (Lock)
            {
                if (!_started) Start(hub);
                _started = true;
            }
        }

        public void Dispose() => _engine.ShutDown();

        /// <summary>
        /// What the web host has at start: the Service Bus client setting pointing at the stand-in, the hub's
        /// certificate trusted, the in-process client factory, an item in a vault holding the exchanged metadata, the
        /// instances registered at the hub and the plug-ins' rows in TypeRegistrations.
        /// </summary>
        void Start(DataExchangeHubStandIn hub)
        {
            ServicebusQueueClient.ClientType = typeof(StandInServiceBusClient).AssemblyQualifiedName;
            ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, errors) => errors == SslPolicyErrors.None || certificate.Subject.Contains("O=DataExchangeHub stand-in");
            QuasaRo.Core.Common.Client.ClientFactory.Instance = new CoreClientFactory();

            var root = Path.Combine(Path.GetTempPath(), "quasaro-exchange-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            Directory.CreateDirectory(Path.Combine(root, "disk"));
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "upload");
            CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
            IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(new UploadWindows()));
            var storages = IVObjectFactory.GetInstance<IMediaContentRepository>();
            if (!storages.GetMediaStorageTypeId(DiskStorage).HasValue)
            {
                storages.RegisterMediaStorageType(DiskStorage, 1);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
            }

            var definitions = _f.Service<IMetadataDefinitionService>();
            MetadataDefinition Definition(string name)
            {
                var definition = new MetadataDefinition { Name = name, MetadataType = MetadataTypes.String, MetadataDefinitionType = MetadataDefinitionTypes.ThirdParty };
                definition.Id = definitions.Save(definition);
                return Definitions[definition.Id] = definition;
            }
            var productNumber = Definition("Product number");
            var colour = Definition("Colour");
            var productName = Definition("Product name");
            var title = Definition("Title");
            _productNumberId = productNumber.Id;
            _colourId = colour.Id;
            _productNameId = productName.Id;
            _titleId = title.Id;
            var vault = _f.Service<IVaultService>().Save(new Vault
            {
                Name = "Exchanged",
                MetadataDefinitions = new[] { productNumber, colour, productName, title }.Select(d => new VaultMetadataDefinition { MetadataDefinition = d }).ToList()
            }, VaultServiceSaveOptions.Vault | VaultServiceSaveOptions.MetadataDefinitions);
            using (var bitmap = new System.Drawing.Bitmap(200, 100))
            using (var jpeg = new MemoryStream())
            {
                bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                _vaultItemId = UploadAndStore(vault.Id, "shirt.jpg", jpeg.ToArray()).MediaItemId;
                // a second item with two versions, the later one current
                var tie = UploadAndStore(vault.Id, "tie.jpg", jpeg.ToArray());
                (_tieId, _tieFirstVersionId) = (tie.MediaItemId, tie.Id);
                UploadAndStore(vault.Id, "tie.jpg", jpeg.ToArray(), _tieId);
            }
            SaveMetadata(_productNameId, "Shirt");
            // the core's system metadata definitions are made at the first read; not while the plug-ins read too
            Value(_productNameId);

            var triggers = new[] { new { validations = new[] { new { typeString = "QuasaRo.Core.DataExchangePlugin.Validation.SpecificMetadataValidator, QuasaRo.Core.DataExchangePlugin", parameter = new[] { productNumber.Id } } } } };
            var exchange = RegisterAtHub(hub, new
            {
                quasaroSettings = new
                {
                    connectionStrings = new { outboundServiceBus = Bus + "outbound", quasaroServiceBus = Bus + "quasaro" },
                    members = new[]
                    {
                        new { name = "ProductNumber", type = DataExchangeMemberTypes.String, memberId = productNumber.Id, direction = MemberDirectionTypes.Outbound },
                        new { name = "Colour", type = DataExchangeMemberTypes.String, memberId = colour.Id, direction = MemberDirectionTypes.Inbound }
                    },
                    triggers,
                    createdAtClientMddName = "DataExchange - Created",
                    quasaroAuthentication = new { quasaroUiUrl = "http://127.0.0.1/" }
                }
            });
            var pim = RegisterAtHub(hub, new
            {
                quasaroSettings = new
                {
                    connectionStrings = new { inriverServiceBus = Bus + "inriver", quasaroServiceBus = Bus + "pim" },
                    entities = new[]
                    {
                        new { name = "ProductNumber", type = "string", metadataDefId = productNumber.Id, jsonQuery = (string)null },
                        new { name = "ProductName", type = "string", metadataDefId = productName.Id, jsonQuery = "$.entity.fields.ProductName" },
                        new { name = "Title", type = "localestring", metadataDefId = title.Id, jsonQuery = "$.entity.fields.Title" }
                    },
                    triggers = new[] { new { validations = new[] { new { typeString = "QuasaRo.Core.InRiverPlugin.Validation.CacheEventValidator, QuasaRo.Core.InRiverPlugin", parameter = new[] { productNumber.Id } } } } },
                    mediaItemIdQuery = "$.entity.quasaroId",
                    quasaroAuthentication = new { quasaroUiUrl = "http://127.0.0.1/" }
                },
                inriverSettings = new { serviceUrl = "http://127.0.0.1:9/", apiKey = "none" }
            });

            var registrations = IVObjectFactory.GetInstance<ITypeRegistrationRepository>();
            // the image information generator, which the PIM's messages read (the seed data registers none)
            registrations.Store(new DbTypeRegistration { Type = "QuasaRo.Core.Conversion.ImageInformationGenerator,QuasaRo.Core.Conversion", Configuration = "" });
            registrations.Store(new DbTypeRegistration { Type = "QuasaRo.Core.DataExchangePlugin.DataExchangePlugin,QuasaRo.Core.DataExchangePlugin", Configuration = JsonConvert.SerializeObject(new { Instances = new[] { new { InstanceUrl = hub.AdminServiceUrl, InstanceIdentity = exchange, Activated = true } } }) });
            registrations.Store(new DbTypeRegistration { Type = "QuasaRo.Core.InRiverPlugin.InRiverPlugin,QuasaRo.Core.InRiverPlugin", Configuration = JsonConvert.SerializeObject(new { InstanceUrl = hub.AdminServiceUrl, InstanceIdentity = pim }) });

            // the hub's side of its queues
            Receive(Bus + "outbound", ToHub);
            Receive(Bus + "inriver", ToPim);

            // ApplicationBootstrapper.StartApplication
            Assert.Equal(2, IVObjectFactory.GetInstance<ITypeRegistrationService>().GetInstances<IGenericPlugin>().Count);
        }

        /// <summary>
        /// An upload into the vault (or as a new version of an item), analysed and stored as StoreMediaJob does it.
        /// </summary>
        MediaVersion UploadAndStore(int vaultId, string name, byte[] bytes, int? newVersionOf = null)
        {
            var content = _f.Service<IMediaContentService>();
            var upload = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(bytes), null);
            var version = newVersionOf.HasValue ? content.StoreContentAsNewVersion(upload, name, "image/jpeg", newVersionOf.Value) : content.StoreContentInVault(upload, name, "image/jpeg", vaultId).MediaVersion;
            var original = content.GetOriginalMediaContentReference(version.Id);
            var uploads = IVObjectFactory.GetInstance<IUpload>();
            var id = new UploadContentId(original.MediaStorageValue);
            content.AnalyzeAndUpdateUploadedMedia(original, uploads, id, new BinaryHttpMediaContent { Name = original.Name, ContentType = original.ContentType });
            using (var source = uploads.Read(id, original.MediaContentReferenceId, null, MediaContentRequestFormat.All))
            {
                content.StoreContent(original, new BinaryHttpMediaContent(original, source));
            }
            return version;
        }

        static string RegisterAtHub(DataExchangeHubStandIn hub, object configuration)
        {
            using (var admin = new AdminServiceSoapClient(new BasicHttpsBinding(), new EndpointAddress(hub.AdminServiceUrl)))
            {
                var ticket = admin.GetAccessTicketWithCredentials("admin", "PASSWORD_PLACEHOLDER");
                var identifier = admin.CreateNewInstance(ticket, "test instance");
                admin.UpdateInstance(ticket, identifier, JsonConvert.SerializeObject(configuration), UpdateTypes.JsonConfiguration);
                return identifier;
            }
        }

        static void Receive(string connectionString, ConcurrentQueue<string> into)
        {
            new ServicebusQueueClient(connectionString).CreateQueueProcessor(args =>
            {
                into.Enqueue(args.Message.Body.ToString());
                return true;
            });
        }

        static void Send(string connectionString, object message)
        {
            using (var client = new ServicebusQueueClient(connectionString))
            using (var writer = client.CreateQueueWriter())
            {
                writer.SendMessage(message);
            }
        }

        /// <summary>
        /// An edit of the item's metadata as the organize screen saves it.
        /// </summary>
        void SaveMetadata(int definitionId, string value)
        {
            var item = new MediaItem { Id = _vaultItemId, Metadata = new List<Metadata> { new MetadataString(Definitions[definitionId]) { Value = value } } };
            _f.Service<IMediaService>().Save(new List<MediaItem> { item }, MediaServiceSaveOptions.Metadata);
        }

        /// <summary>
        /// A change of the item's product number, then a run of the queued operations.
        /// </summary>
        void ChangeProductNumber(string value)
        {
            SaveMetadata(_productNumberId, value);
            _engine.TriggerJob("ProcessQueuedOperationsJob");
        }

        string Value(int definitionId, string language = null)
        {
            var query = new MediaItemQuery
            {
                Filter = new MediaItemFilter { Id = new List<int> { _vaultItemId } },
                Populate = new MediaItemPopulationQuery { Language = language, Metadata = new List<MetadataQuery> { new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionId = definitionId } } } },
                IgnoreClientCache = true
            };
            return _f.Service<IMediaService>().Find(query).Single().Metadata?.FirstOrDefault(m => m.MetadataDefinitionId == definitionId)?.Value as string;
        }

        static JObject WaitFor(ConcurrentQueue<string> queue, Func<JObject, bool> match, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(90);
            JObject found;
            while ((found = queue.Select(JObject.Parse).FirstOrDefault(match)) == null && DateTime.UtcNow < until) Thread.Sleep(250);
            Assert.True(found != null, what);
            return found;
        }

        static void WaitFor(Func<bool> done, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(90);
            while (!done() && DateTime.UtcNow < until) Thread.Sleep(250);
            Assert.True(done(), what);
        }

        [Fact]
        public void ChangedItemIsSentToTheHub()
        {
            ChangeProductNumber("P-100");

            var sent = WaitFor(ToHub, m => m["members"]?.Any(member => (string)member["value"] == "P-100") == true, "event on the hub's queue");
            Assert.Equal(_vaultItemId, (int)sent["mediaItemId"]);
            Assert.Equal("shirt", (string)sent["mediaName"]);
        }

        [Fact]
        public void MessageFromTheHubUpdatesTheItem()
        {
            Send(Bus + "quasaro", new ClientMessageEvent
            {
                EventType = InboundEventType.ClientMessage,
                StatusCode = 200,
                StatusMessage = "OK",
                MediaItemId = _vaultItemId,
                Members = { new DynamicValueMember { Name = "Colour", Type = DataExchangeMemberTypes.String, MemberId = _colourId, Direction = MemberDirectionTypes.Inbound, Value = "Blue" } }
            });

            WaitFor(() => Value(_colourId) == "Blue", "colour set from the hub");
        }

        [Fact]
        public void ChangedItemIsSentToThePim()
        {
            ChangeProductNumber("P-200");

            var sent = WaitFor(ToPim, m => m["metadata"]?.Any(md => (string)md["value"] == "P-200") == true, "event on the PIM's queue");
            Assert.Equal(_vaultItemId, (int)sent["mediaItemId"]);
        }

        [Fact]
        public void VersionMadeCurrentIsSentForItsItem()
        {
            // the tie's first version made current again, then saves of the shirt's and the tie's categories
            _f.Service<IMediaVersionService>().SetCurrent(_tieFirstVersionId);
            foreach (var id in new[] { _vaultItemId, _tieId })
                _f.Service<IMediaService>().Save(new List<MediaItem> { new MediaItem { Id = id } }, MediaServiceSaveOptions.Categories);
            _engine.TriggerJob("ProcessQueuedOperationsJob");

            WaitFor(ToPim, m => (int?)m["mediaItemId"] == _tieId, "event for the tie on the PIM's queue");
        }

        [Fact]
        public void MessageFromThePimUpdatesTheItem()
        {
            Send(Bus + "pim", JObject.FromObject(new { entity = new { quasaroId = _vaultItemId, fields = new { ProductName = "Oxford shirt" } } }));

            WaitFor(() => Value(_productNameId) == "Oxford shirt", "product name set from the PIM");

            // a title in a language the core does not have yet
            Send(Bus + "pim", JObject.FromObject(new { entity = new { quasaroId = _vaultItemId, fields = new { Title = new { stringMap = new { fi = "Paita" } } } } }));
            WaitFor(() => Value(_titleId, "fi") == "Paita", "Finnish title set from the PIM");
        }
    }
}
