/*
 * Turns data-exchange events from the host's operation queue into create, update and delete
 * messages for a remote side, and writes them to an outbound message queue. The constructor sets
 * up state in a fixed order: it fetches a JSON remote configuration over a SOAP admin service,
 * builds the shared static services on first use, makes sure a boolean system metadata definition
 * exists, and then builds formats, validators and the media cache. HandleOperation works in two
 * passes. Stored, metadata and version events only mark a cached media item and enqueue a
 * CreateResource or UpdateResource operation. That follow-up operation queries the item, fills the
 * message members and sends it.
 */
namespace QuasaRo.Core.DataExchangePlugin
{
    #region
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;

    using global::QuasaRo.Client;
    using global::QuasaRo.Client.Query;
    using global::QuasaRo.Common.CorePlugin;
    using global::QuasaRo.Common.Data;
    using global::QuasaRo.Common.Data.Query;
    using global::QuasaRo.Common.Lib.StructureMap;
    using global::QuasaRo.Common.Lib.Web;
    using global::QuasaRo.Common.Services;
    using global::QuasaRo.Core.Common.DbEntities;
    using global::QuasaRo.Core.Common.Logging;
    using global::QuasaRo.Core.DataAccess.Repositories;
    using global::QuasaRo.Core.DataExchangePlugin.AdminService;
    using global::QuasaRo.Core.DataExchangePlugin.Cache;
    using global::QuasaRo.Core.DataExchangePlugin.Configuration;
    using global::QuasaRo.Core.DataExchangePlugin.Store;
    using global::QuasaRo.Core.DataExchangePlugin.Util;
    using global::QuasaRo.DataExchange.Common.Configuration;
    using global::QuasaRo.DataExchange.Common.Messages;
    using global::QuasaRo.DataExchange.Common.Util;
    using global::QuasaRo.DataExchange.Common.Validation;
    using Newtonsoft.Json;
    using Category = global::QuasaRo.Common.Data.Category;

    #endregion

    /// <summary>
    /// Each instance is built from one DataExchangeConfiguration, but all instances in a process
    /// share the static client factory, services and IvClient.
    /// </summary>
    public class DataExchangePluginInstance : IDataExchangePluginInstance
    {
        #region Fields

        public static readonly ILog Log = LogManager.GetLogger(typeof(DataExchangePluginInstance));

        /// <summary>
        /// Also serves as the marker for the static setup: while it is null, the constructor
        /// resolves all static services.
        /// </summary>
        internal static CoreClientFactory IvClientFactory;

        /// <summary>
        /// Filled once in the constructor and ordered by Id. It stays empty when the remote
        /// configuration lists no formats, and then queries request no media formats.
        /// </summary>
        private List<DbMediaFormat> SelectedFormats;

        /// <summary>
        /// Keyed by the configured Validator object. Dictionary.Add throws ArgumentException if the
        /// same key is added twice.
        /// </summary>
        private Dictionary<Validator, ICacheEventValidator> validators;

        private static IMediaFormatRepository _mediaFormatRepository;

        /// <summary>
        /// Static and reassigned on every create or update pass. PrepareQuery reads its
        /// PublishIdentifier for CreateResource events, so it must be assigned before that call.
        /// </summary>
        internal static Client IvClient;

        /// <summary>
        /// Set from the remote configuration and passed to every query as MediaUrlBase.
        /// </summary>
        private Uri _ivBaseUri;

        private static IMetadataDefinitionService _mddService;

        private static IMediaService _mediaService;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// When the instance is not activated, construction stops after storing the configuration.
        /// RemoteConfiguration, validators and mediaCache then stay null.
        /// </summary>
        public DataExchangePluginInstance(DataExchangeConfiguration configuration)
        {
            Configuration = configuration;
            // The null-conditional makes a null configuration compare as not true, so it returns
            // early just like a deactivated one.
            if (Configuration?.Activated != true)
            {
                return;
            }

            Log.Debug("**************************************");
            Log.Debug("*  Initializing DataExchange plugin  *");
            Log.Debug("**************************************");
            Log.Debug("   ID: " + Configuration.InstanceIdentity);

            // An activated configuration without an instance URL aborts construction.
            if (string.IsNullOrWhiteSpace(Configuration?.InstanceUrl))
            {
                throw new ApplicationException("Missing configuration for DataExchange Plugin");
            }

            // BasicHttpsBinding uses HTTPS transport security, so the instance URL is expected to
            // use the https scheme.
            var binding = new BasicHttpsBinding { Name = "AdminServiceSoap" };
            var endpointAddress = new EndpointAddress(new UriBuilder(Configuration.InstanceUrl).Uri.ToUrl());

            // The admin client is only needed to fetch the configuration and is disposed right
            // after.
            using (var client = new AdminServiceSoapClient(binding, endpointAddress))
            {
                try
                {
                    // GetConfigurationJson takes the ticket obtained here, so this call must come
                    // first.
                    var accessTicket =
                        AuthHelper.GetAccessTicketWithCredentials(
                            client,
                            "admin",
                            "PASSWORD_PLACEHOLDER");
                    // The synchronous call keeps the constructor synchronous (Mono's WCF reads the reply of the
                    // Task-based operation under another element name). Any failure, including
                    // a fault from the service, is wrapped below so construction fails as a whole.
                    var json =
                        client.GetConfigurationJson(accessTicket, Configuration.InstanceIdentity);
                    Log.Debug("   Remote configuration Json received.");
                    // Deserialization runs inside the try block, so malformed JSON is also wrapped
                    // in the ApplicationException below.
                    this.RemoteConfiguration =
                        JsonConvert.DeserializeObject<DataExchangeRemoteConfiguration>(
                            json);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Failed to get remote configuration.", ex);
                }
            }

            // This runs outside the try block. A missing or relative UI URL throws directly from
            // the Uri constructor rather than being wrapped.
            _ivBaseUri = new Uri(RemoteConfiguration.QuasaRoSettings.IvAuthentication.QuasaroUiUrl);

            // These services are static and are resolved only by the first instance in the
            // process. Later instances reuse them.
            if (IvClientFactory == null)
            {
                IvClientFactory = new CoreClientFactory();
                _mddService = IVObjectFactory.GetInstance<IMetadataDefinitionService>();
                _mediaService = IVObjectFactory.GetInstance<IMediaService>();
                _mediaFormatRepository = IVObjectFactory.GetInstance<IMediaFormatRepository>();
            }

            // Must follow the static setup and the remote configuration load, because the lookup
            // uses _mddService and the configured definition name.
            CreatedAtClientMdd = this.GetCreatedOnClientMdd();

            // The manager receives this instance while SelectedFormats, validators and mediaCache
            // are still unset.
            this.IncomingManager = new IncomingMessageManager(this);
            this.IncomingManager.Create();

            if (this.SelectedFormats == null)
            {
                this.SelectedFormats = new List<DbMediaFormat>();
                // If any formats are configured, format id 1 is added when it is missing. For
                // example, a configured list [5, 3] becomes [5, 3, 1] in the remote configuration
                // itself, and the selected formats come out ordered 1, 3, 5.
                if (RemoteConfiguration.QuasaRoSettings.MediaFormats != null && RemoteConfiguration.QuasaRoSettings.MediaFormats.Any())
                {
                    if (RemoteConfiguration.QuasaRoSettings.MediaFormats.All(id => id != 1))
                    {
                        RemoteConfiguration.QuasaRoSettings.MediaFormats.Add(1);
                    }

                    // Configured ids with no matching repository format are dropped without
                    // notice.
                    this.SelectedFormats.AddRange(_mediaFormatRepository.GetAll().Where(mf => RemoteConfiguration.QuasaRoSettings.MediaFormats.Contains(mf.Id)).OrderBy(mf => mf.Id));
                }
            }

            this.validators = new Dictionary<Validator, ICacheEventValidator>();
            // Builds one validator instance for each validation across all triggers.
            foreach (var trigger in RemoteConfiguration.QuasaRoSettings.Triggers)
            {
                foreach (var v in trigger.Validations)
                {
                    this.validators.Add(v, v.CreateInstance());
                }
            }

            // The media cache is created last, after the configuration and formats are in place.
            this.mediaCache = new MediaCache(this, RemoteConfiguration);
        }

        #endregion

        #region Properties

        protected DataExchangeConfiguration Configuration { get; set; }

        public DataExchangeRemoteConfiguration RemoteConfiguration { get; set; }

        private IncomingMessageManager IncomingManager { get; set; }

        internal MediaCache mediaCache { get; set; }

        public MetadataDefinition CreatedAtClientMdd { get; set; }

        #endregion

        #region Implemented Interfaces

        #region IDataExchangePluginInstance

        #region IPluginInstance

        /// <summary>
        /// Returns null only when args.Validate rejects the event. Every other path returns true,
        /// including failures, which are logged by the outer catch and not rethrown.
        /// </summary>
        public bool? HandleOperation(IQueuedOperationRepository repo, DispatchDataExchangeArgument args, global::QuasaRo.Abstractions.ICancellationToken cancellationToken)
        {
            try
            {
                if (!args.Validate(this))
                {
                    return null;
                }

                // Each validator receives the trigger type returned by the one before it. The
                // final value is therefore the result of running all validators in dictionary
                // order, starting from None.
                var triggerType = TriggerType.None;
                var validationData = args.ToValidationData();
                foreach (var t in RemoteConfiguration.QuasaRoSettings.Triggers)
                {
                    foreach (var v in this.validators)
                    {
                        triggerType = v.Value.Validate(validationData, v.Key.Parameter.ToArray(), triggerType);
                    }
                }

                CachedMediaItem cMedia;
                switch (args.EventType)
                {
                    case DataExchangeEventEnum.MetadataStored:
                        // The version id comes from the first entry only, and is 0 when the list
                        // is empty. The definition ids of the stored metadata are removed from the
                        // cached item's MetadataMonitor.
                        var metadatas = JsonConvert.DeserializeObject<List<MetadataArgument>>(validationData.Json);
                        var versionId = metadatas.FirstOrDefault()?.VersionId ?? 0;
                        cMedia = this.mediaCache.GetMediaByVersion(versionId, true);
                        if (cMedia != null)
                        {
                            foreach (var mdat in metadatas)
                            {
                                cMedia.MetadataMonitor.Remove(mdat.MetadataDefinitionId);
                            }
                        }

                        break;
                    case DataExchangeEventEnum.MediaItemStored:
                    case DataExchangeEventEnum.MediaItemCreated:
                    case DataExchangeEventEnum.CreateResource:
                    case DataExchangeEventEnum.UpdateResource:
                        // IntArg.Value throws InvalidOperationException when IntArg is null. The
                        // outer catch logs it.
                        cMedia = this.mediaCache.GetMediaById(validationData.IntArg.Value, true);
                        break;
                    case DataExchangeEventEnum.MediaVersionAltered:
                        // The cache lookup uses the new version id, not the old one.
                        var mvArg = JsonConvert.DeserializeObject<MediaVersionArgument>(validationData.Json);
                        cMedia = this.mediaCache.GetMediaByVersion(mvArg.NewVersionId, true);
                        break;
                    default:
                        cMedia = null;
                        break;
                }

                // This is the first pass. It never sends a message itself; at most it enqueues one
                // follow-up operation per cached item.
                if (args.EventType == DataExchangeEventEnum.MediaItemStored || args.EventType == DataExchangeEventEnum.MetadataStored || args.EventType == DataExchangeEventEnum.MediaVersionAltered)
                {
                    DispatchDataExchangeArgument newArgument = null;
                    if (cMedia == null)
                    {
                        Log.Warn(string.Format("Media was not cached!!,  event: {0}, triggerType: {1}", args.EventType, triggerType));
                    }

                    if (cMedia == null)
                    {
                        return true;
                    }

                    // Keeps a second follow-up from being queued while one is pending. The second
                    // pass calls cMedia.Remove for this entry.
                    if (cMedia.IsQueued)
                    {
                        return true;
                    }

                    // A None or Delete result ends the first pass without queuing anything.
                    switch (triggerType)
                    {
                        case TriggerType.None:
                        case TriggerType.Delete:
                            return true;
                        case TriggerType.Create:
                            newArgument = new DispatchDataExchangeArgument(DataExchangeEventEnum.CreateResource, cMedia.MediaItem.Id);
                            break;
                        case TriggerType.Update:
                            newArgument = new DispatchDataExchangeArgument(DataExchangeEventEnum.UpdateResource, cMedia.MediaItem.Id);
                            break;
                    }

                    // The queued flag is persisted with Update before the follow-up operation is
                    // created.
                    cMedia.IsQueued = true;
                    cMedia.Update();
                    repo.Create(QueuedOperations.DispatchDataExchange, newArgument);
                    return true;
                }

                // This is the second pass, run by the operation queued above. Without a cached
                // entry, nothing is sent.
                if (args.EventType == DataExchangeEventEnum.CreateResource || args.EventType == DataExchangeEventEnum.UpdateResource)
                {
                    if (cMedia == null)
                    {
                        return true;
                    }

                    // Here the trigger type comes from the event type, replacing the result the
                    // validators produced.
                    triggerType = args.EventType == DataExchangeEventEnum.CreateResource ? TriggerType.Create : TriggerType.Update;
                    // A new SDK client is created for each pass, and its PublishIdentifier is set
                    // before PrepareQuery reads it.
                    IvClient = IvClientFactory.GetSdkClient();
                    IvClient.PublishIdentifier = RemoteConfiguration.QuasaRoSettings.PublishIdentifier;
                    // The cache entry is removed before the criteria check, so it is gone even
                    // when the criteria stop the message.
                    cMedia.Remove();
                    var item = IvClient.Query<MediaItem>().Where(m => m.Id == args.IntArg).Include(m => m.Metadata).FirstOrDefault();

                    // If any single configured criterion rejects the item, no message is sent.
                    if (RemoteConfiguration.QuasaRoSettings.Criterias.Any(c => !c.Evaluate(item)))
                    {
                        return true;
                    }

                    Log.Debug($"{args}, TriggerType: {triggerType}");
                    var query = this.PrepareQuery(args);

                    // The item is fetched again through the media service with the prepared query,
                    // so formats and the selected metadata are populated.
                    var mediaItem = this.GetMediaItem(query);
                    if (mediaItem == null)
                    {
                        throw new ApplicationException($"Could not get mediaitem with Id {args.IntArg}.");
                    }

                    // This is true when the boolean metadata is missing or false, and false only
                    // when it is present and true. For example, a stored true gives false, and a
                    // missing value gives true.
                    var clientCreatedAsset =
                        !(((MetadataBoolean)mediaItem.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == this.CreatedAtClientMdd.Id))
                            ?.BooleanValue ?? false);

                    QuasaroAssetMediaEvent msg;
                    // An update trigger still produces a create message when the metadata flag is
                    // not set to true.
                    if (triggerType == TriggerType.Create || clientCreatedAsset)
                    {
                        // MediaName drops the extension, so "photo.jpg" becomes "photo".
                        msg = new QuasaroCreateEvent(mediaItem.Id) { MediaName = Path.GetFileNameWithoutExtension(mediaItem.Name), MediaConversions = new List<MediaConversion>(), Members = new List<DynamicValueMember>() };
                    }
                    else
                    {
                        msg = new QuasaroUpdateEvent(mediaItem.Id) { MediaConversions = new List<MediaConversion>(), Members = new List<DynamicValueMember>() };
                    }

                    this.SetMessageMembers(msg, mediaItem);
                    this.SendMessageToSb(msg);
                }
                else if (args.EventType == DataExchangeEventEnum.MediaItemDeleted)
                {
                    if (triggerType == TriggerType.None)
                    {
                        return true;
                    }

                    if (triggerType == TriggerType.Delete)
                    {
                        // One delete message is sent for each id in IntListArg. A failed send is
                        // logged inside SendMessageToSb, and the loop continues with the next id.
                        foreach (int mediaItemId in args.IntListArg)
                        {
                            var deleteMsg = new QuasaroDeleteEvent(mediaItemId);
                            this.SendMessageToSb(deleteMsg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and control falls through to return true.
                Log.Error($"Dispatch failed {args}", ex);
            }

            return true;
        }

        private MediaItemQuery PrepareQuery(DispatchDataExchangeArgument argument)
        {
            // IntArg.Value throws when IntArg is null.
            return this.PrepareQuery(argument.IntArg.Value, argument.EventType);
        }

        private MediaItemQuery PrepareQuery(int mediaItemId, DataExchangeEventEnum eventType)
        {
            // Filters on the single media item id and asks for publish information without publish
            // details.
            var query = new MediaItemQuery {
                                               Filter = new MediaItemFilter { Id = new List<int> { mediaItemId } },
                                               Populate =
                                                   new MediaItemPopulationQuery {
                                                                                    Metadata =
                                                                                        new List<MetadataQuery>(),
                                                                                    MediaFormats =
                                                                                        new List
                                                                                        <MediaFormatBase>(),
                                                                                    PublishDetails = false,
                                                                                    PublishInformation = true,
                                                                                    PublishInfo =
                                                                                        new PublishInfo(
                                                                                        RemoteConfiguration.QuasaRoSettings.PublishIdentifier, null)
                                                                                }
                                           };

            query.IgnoreClientCache = true;
            query.MediaUrlBase = _ivBaseUri.ToString();

            // Requests exactly the formats chosen in the constructor.
            query.Populate.MediaFormats.AddRange(this.SelectedFormats.Select(mf => new MediaFormatBase { Id = mf.Id }));

            // Collects the parameters of every validation whose Typestr contains
            // "SpecificMetadataValidator" and casts them to int ids. For example, parameters 12
            // and 40 yield two metadata queries. An id that appears in several triggers is added
            // once for each occurrence.
            var mddToInclude = RemoteConfiguration.QuasaRoSettings.Triggers.SelectMany(t => t.Validations.Where(v => v.Typestr.Contains("SpecificMetadataValidator"))).SelectMany(v => v.Parameter.Select(p => (int)p)).ToList();

            mddToInclude.ForEach(mdd => query.Populate.Metadata.Add(new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionId = mdd } }));

            // Always included, so HandleOperation can read the boolean flag of this definition.
            query.Populate.Metadata.Add(new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionId = CreatedAtClientMdd.Id } });

            // This tells the query whether to populate categories, which SetMessageMembers reads.
            query.Populate.Categories = RemoteConfiguration.QuasaRoSettings.IncludeCategories;

            // For create events, the publish info is replaced by one that carries publish details
            // built from IvClient's identifier.
            if (eventType == DataExchangeEventEnum.CreateResource)
            {
                query.Populate.PublishInfo = new PublishInfo(IvClient.PublishIdentifier, new PublishDetailsData { GroupId = "dataexchange", Text = "DataExchange plugin", Url = IvClient.PublishIdentifier });
            }

            return query;
        }

        internal MediaItem GetMediaItem(MediaItemQuery query)
        {
            // Returns the first match, or null when nothing matches.
            return _mediaService.Find(query).FirstOrDefault();
        }

        #endregion

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Builds the message's members and media conversions from the fetched item. Members come
        /// from OutboundMembers by type, then extra categories are added when IncludeCategories is
        /// set.
        /// </summary>
        private void SetMessageMembers(QuasaroAssetMediaEvent msg, MediaItem item)
        {
            // The plugin version reported is the version of the assembly that defines
            // QuasaroEvent.
            msg.PluginVersion = typeof(QuasaroEvent).Assembly.GetName().Version.ToString();

            // Member types that match none of the branches below add nothing. An Agreement member
            // throws, which aborts the whole message; HandleOperation's catch then logs it.
            foreach (var member in this.RemoteConfiguration.QuasaRoSettings.OutboundMembers)
            {
                if (member.Type == DataExchangeMemberTypes.Category)
                {
                    // A null category list or a category the item lacks adds no member.
                    var cat = item.Categories?.Find(c => c.Id == member.MemberId);
                    if (cat != null)
                    {
                        msg.Members.Add(new DynamicValueMember(member) { Value = new DynamicCategory(cat) });
                    }
                }
                else if (member.Type == DataExchangeMemberTypes.Vault)
                {
                    // The vault is looked up among the vaults held by the media cache, using the
                    // item's VaultId.
                    var vault = this.mediaCache.Vaults.FirstOrDefault(v => v.Id == item.VaultId);
                    if (vault != null)
                    {
                        msg.Members.Add(new DynamicValueMember(member) { Value = new DynamicVault(vault) });
                    }
                }
                else if (member.Type == DataExchangeMemberTypes.Agreement)
                {
                    throw new NotImplementedException("Agreements are not yet implemented as members.");
                }
                else if (member.Type == DataExchangeMemberTypes.MultiValuedMetadata)
                {
                    // Multi-valued metadata is wrapped whole. Scalar metadata, handled in the next
                    // branch, is converted with GetTypedValue.
                    var meta = item.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == member.MemberId);

                    if (meta != null && meta.Value != null)
                    {
                        msg.Members.Add(new DynamicValueMember(member) { Value = new DynamicMetadata(meta) });
                    }
                }
                else if (member.Type < DataExchangeMemberTypes.MultiValuedMetadata)
                {
                    var meta = item.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == member.MemberId);

                    if (meta != null && meta.Value != null)
                    {
                        msg.Members.Add(new DynamicValueMember(member) { Value = meta.GetTypedValue(member.Type) });
                    }
                }
                else if (member.Type == DataExchangeMemberTypes.IsInCategory)
                {
                    var cat = item.Categories?.Find(c => c.Id == member.MemberId);
                    // Unlike the other branches, this one always adds a member, with true or false
                    // as its value.
                    msg.Members.Add(new DynamicValueMember(member) { Value = cat != null });
                }
            }

            if (RemoteConfiguration.QuasaRoSettings.IncludeCategories && item.Categories != null && item.Categories.Any())
            {
                // Each category the item has becomes an extra member, unless one of the two checks
                // below excludes it.
                item.Categories.ForEach(cat =>
                {
                    // Do not add if existing in the feed member list (member sent from server side)
                    if (RemoteConfiguration.QuasaRoSettings.Members.Where(mbr => mbr.Type == DataExchangeMemberTypes.Category && (mbr.Direction == MemberDirectionTypes.Bidirectional || mbr.Direction == MemberDirectionTypes.Inbound)).Any(mbr => mbr.MemberId == cat.Id))
                    {
                        // This returns from the lambda only, so just this category is skipped.
                        return;
                    }

                    // Do not add if existing in the outbound member list (configured to send from web)
                    if (RemoteConfiguration.QuasaRoSettings.OutboundMembers.Where(mbr => mbr.Type == DataExchangeMemberTypes.Category).All(mbr => mbr.MemberId != cat.Id))
                    {
                        // These extra categories are marked with type IncludedCategory and
                        // direction Outbound, and use the category name as the member name.
                        msg.Members.Add(new DynamicValueMember { Name = cat.Name, Type = DataExchangeMemberTypes.IncludedCategory, Value = new DynamicCategory(cat), Direction = MemberDirectionTypes.Outbound });
                    }
                });
            }

            // Width and height are set only for WebMedia conversions. A null conversion list
            // becomes an empty list.
            msg.MediaConversions = item.MediaConversions?.Select(mc =>
            {
                var conversion = new MediaConversion { FormatId = mc.MediaFormatId, FormatName = mc.MediaFormatName, MimeType = mc.ContentType, Url = mc.Url };
                var webMedia = mc as WebMedia;
                if (webMedia != null)
                {
                    conversion.Width = webMedia.Width;
                    conversion.Height = webMedia.Height;
                }

                return conversion;
            }).ToList() ?? new List<MediaConversion>();
        }

        /// <summary>
        /// Looks up a system boolean definition by the configured name. If none exists, it creates
        /// one and saves it, and the id returned by Save is written back onto the new definition.
        /// </summary>
        private MetadataDefinition GetCreatedOnClientMdd()
        {
            var mdds = _mddService.Find(new MetadataDefinitionQuery { Filter = new MetadataDefinitionFilter { MetadataDefinitionType = MetadataDefinitionTypes.System, MetadataType = MetadataTypes.Boolean } });

            var createdOnClientMdd = mdds.FirstOrDefault(m => m.Name == this.RemoteConfiguration.QuasaRoSettings.CreatedAtClientMddName);

            if (createdOnClientMdd == null)
            {
                createdOnClientMdd = new MetadataDefinition { Name = this.RemoteConfiguration.QuasaRoSettings.CreatedAtClientMddName, Description = "Asset has been transmitted by DataExchange (yes/no)", MetadataType = MetadataTypes.Boolean, MetadataDefinitionType = MetadataDefinitionTypes.System };
                createdOnClientMdd.Id = _mddService.Save(createdOnClientMdd);
            }

            return createdOnClientMdd;
        }

        /// <summary>
        /// Creates and disposes a queue client for each message. Send errors are logged and
        /// swallowed, so callers carry on as if the send worked.
        /// </summary>
        private void SendMessageToSb(QuasaroEvent evt)
        {
            try
            {
                // The full serialized message is written to the debug log before sending.
                Log.Debug("Sending message to SB: '" + JsonConvert.SerializeObject(evt) + "'");
                using (var queueClient = new ServicebusQueueClient(RemoteConfiguration.QuasaRoSettings.ConnectionStrings.OutboundSb))
                {
                    using (var writer = queueClient.CreateQueueWriter())
                    {
                        writer.SendMessage(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Sending to SB failed.", ex);
            }
        }

        #endregion
    }
}
