/*
 * Turns media cache events into queued DispatchInRiver operations and later turns those operations
 * into create, update or delete messages on a Service Bus queue for InRiver. Init must run first:
 * it loads the remote configuration over SOAP, fills the static clients and services, registers
 * this instance as a queue dispatcher and subscribes Instance_Trigger to the cache event hub.
 * Dispatch runs in two stages. A stored or version-altered event enqueues a follow-up
 * CreateResource or UpdateResource operation, and that follow-up filters the item by criteria,
 * marks it with the "Inriver - Created" flag and sends the message. All of this shares the static
 * RemoteConfiguration, clients and services.
 */
namespace QuasaRo.Core.InRiverPlugin
{
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Collections.Generic;

    using QuasaRo.Common.CorePlugin;
    using QuasaRo.Common.Services;

    using QuasaRo.Core.Service.Jobs;

    using QuasaRo.Core.DataAccess.Repositories;

    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Core.Common.DbEntities;
    using QuasaRo.Client.Query;

    using QuasaRo.Abstractions;
    using QuasaRo.InRiverPlugin.Common.Models;
    using QuasaRo.InRiverPlugin.Common.Validation;

    using QuasaRo.Core.Common.GenericPlugin;
    using QuasaRo.Core.Common.Logging;
    using QuasaRo.Core.Lib;
    using QuasaRo.Common.Lib.StructureMap;

    using QuasaRo.InRiverPlugin.Common.ServiceBus;

    using QuasaRo.Core.InRiverPlugin.Models;
    using QuasaRo.Core.InRiverPlugin.Validation;
    using QuasaRo.DataExchange.Common.Util;
    using InRiverEventEnum = QuasaRo.Core.DataExchangePlugin.DataExchangeEventEnum;
    using Newtonsoft.Json;
    using QuasaRo.Core.DataExchangePlugin.AdminService;
    using QuasaRo.Common.Lib.Web;
    using QuasaRo.Core.InRiverPlugin.Extensions;

    /// <summary>
    /// Serves as the plugin and as the IQueueDispatcher that handles its own queued DispatchInRiver
    /// operations.
    /// </summary>
    public class InRiverPlugin : GenericPluginBase<InRiverPlugin, InRiverPluginConfiguration>, IQueueDispatcher
    {

        public static readonly ILog Log = LogManager.GetLogger(typeof (InRiverPlugin));

        /// <summary>
        /// Exact name used to find or create the system Boolean metadata definition that records
        /// whether an item has already been sent as a create.
        /// </summary>
        private const string CreatedInInRiverString = "Inriver - Created";

        /// <summary>
        /// Set once in Init, then used to make a new SDK client for each CreateResource or
        /// UpdateResource dispatch.
        /// </summary>
        internal static CoreClientFactory IvClientFactory;

        /// <summary>
        /// Static, so every dispatch overwrites the client that all instances share.
        /// </summary>
        static internal QuasaRo.Client.Client IvClient;

        /// <summary>
        /// Base for turning relative media URLs into the absolute URLs put in outgoing messages.
        /// </summary>
        private static Uri _ivBaseUri;

        private static IMetadataDefinitionService _mddService;

        /// <summary>
        /// Deserialized in Init and then read on every dispatch for triggers, criteria, entity
        /// mappings, the publish identifier and the Service Bus connection string.
        /// </summary>
        public static QuasaRo.InRiverPlugin.Common.Models.InRiverPluginRemoteConfiguration RemoteConfiguration { get; private set; }

        static IMediaService _mediaService;

        /// <summary>
        /// Set in Init; both the event handler and HandleOperation enqueue through it.
        /// </summary>
        private IQueuedOperationRepository _queuedOperationRepository;
        
        /// <summary>
        /// The order matters: the remote configuration must be loaded before the base URI and cache
        /// are set up, and the event subscription comes last, after the repository it enqueues into
        /// is ready.
        /// </summary>
        public override void Init(IServiceFactory serviceFactory)
        {
            base.Init(serviceFactory);

            // The null-conditional makes a missing configuration object fail the same way as a
            // blank URL.
            if (string.IsNullOrWhiteSpace(Configuration?.InstanceUrl))
            {
                throw new ApplicationException("Missing configuration for InRiver Plugin");
            }

            Log.Debug("*********************************");
            Log.Debug("*  Initializing InRiver plugin  *");
            Log.Debug("*********************************");
            Log.Debug("   InRiverPluginInstanceUrl: " + Configuration.InstanceUrl);

            var myBinding = new BasicHttpsBinding
                {
                    Name = "AdminServiceSoap"
                };

            var uriBuilder = new UriBuilder(Configuration.InstanceUrl);
            var endpointAddress = new EndpointAddress(uriBuilder.Uri.ToUrl());

            using (var serviceProxy = new AdminServiceSoapClient(myBinding, endpointAddress))
            {
                try
                {
                    // The configured instance identity selects which remote configuration JSON the
                    // admin service returns.
                    var json = serviceProxy.GetConfigurationJson(null, Configuration.InstanceIdentity);
                    Log.Debug("   Remote configuration Json: "+json);

                    RemoteConfiguration = JsonConvert.DeserializeObject<QuasaRo.InRiverPlugin.Common.Models.InRiverPluginRemoteConfiguration>(json);
                }
                catch (Exception ex)
                {
                    // Wrapping and rethrowing stops Init here, so none of the later static state
                    // is set up.
                    throw new ApplicationException("Failed to get remote configuration.", ex);
                }
            }

            _ivBaseUri = new Uri(RemoteConfiguration.QuasaRoSettings.IvAuthentication.QuasaroUiUrl);

            //* Initialize clients once during init
            IvClientFactory = new CoreClientFactory();

            ProductMetadataManager.Instance.Create();

            _mddService = IVObjectFactory.GetInstance<IMetadataDefinitionService>();

            _mediaService = IVObjectFactory.GetInstance<IMediaService>();

            _queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            
            InRiverCache.InitCache(RemoteConfiguration);

            // Registers this instance with the queued-operations job as an IQueueDispatcher.
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(this);

            CacheEventHub.Instance.Trigger += Instance_Trigger;
        }

        /// <summary>
        /// Converts cache events into DispatchInRiver queued operations, so that work happens in
        /// HandleOperation rather than inside the event.
        /// </summary>
        private void Instance_Trigger(object sender, CacheEventArgs e)
        {
            // Drops events raised while a SyncState context with IgnoreEvent is open;
            // HandleOperation opens one around its own metadata saves.
            if (Context<SyncState>.CurrentInstanceOrDefault()?.IgnoreEvent == true) return;

            InRiverEventEnum ivCacheEvent;
            // Maps the cache event to the plugin's enum by name, ignoring case; event types with
            // no matching name are ignored.
            if (! Enum.TryParse<InRiverEventEnum>(e.EventType.ToString(), true, out ivCacheEvent)) return;

            if (ivCacheEvent == InRiverEventEnum.MetadataStored)
            {
                var mdcArg = (List<MetadataCacheArgs>)e.Argument;

                // Splits MetadataStored arguments by VersionId. For example, arguments with
                // versions 5, 5 and 7 become two lists, [5, 5] and [7], and each is enqueued as
                // its own operation. A null argument gives an empty list, so nothing is enqueued.
                var listOflists = mdcArg?.Select(a => a.VersionId)
                    .Distinct()
                    .Select(ver => mdcArg.Where(a => a.VersionId == ver).ToList())
                    .ToList() ?? new List<List<MetadataCacheArgs>>();
                
                foreach (var metaArgumentsList in listOflists)
                {
                    var dispatchInRiverArgument = new DispatchInRiverArgument(ivCacheEvent, metaArgumentsList);
                    if (!dispatchInRiverArgument.Validate()) continue;

                    Log.Verbose($"Enqueuing new MetadataStored event: {dispatchInRiverArgument.EventType}");
                    _queuedOperationRepository.Create(QueuedOperations.DispatchInRiver, dispatchInRiverArgument);
                }

                return;
            }

            // Every other event type enqueues one operation that carries the raw event argument.
            var dispatchInRiverArg = new DispatchInRiverArgument(ivCacheEvent, e.Argument);

            if (!dispatchInRiverArg.Validate()) return;

            Log.Verbose($"Enqueuing new event: {dispatchInRiverArg.EventType}");

            _queuedOperationRepository.Create(QueuedOperations.DispatchInRiver, dispatchInRiverArg);

        }

        #region IQueueDispatcher

        /// <summary>
        /// Returns null for any operation other than DispatchInRiver. Every DispatchInRiver
        /// operation returns true, including ones that fail, because the catch also returns true.
        /// </summary>
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            switch (queuedOperation.Operation)
            {
                case QueuedOperations.DispatchInRiver: // We start the dispatching
                    break;

                default:
                    return null;
            }

            var args = JsonConvert.DeserializeObject<DispatchInRiverArgument>(queuedOperation.Argument);

            try
            {
                // Builds up the trigger type across validations; it stays None when no trigger is
                // configured.
                var type = TriggerType.None;

                var validationData = args.ToValidationData();

                //////////////////////
                //Validate the event//
                //////////////////////
                foreach (var trigger in RemoteConfiguration.QuasaRoSettings.Triggers)
                {
                    foreach (var validation in trigger.Validations)
                    {
                        // Each validation receives the type so far and returns a new one. The
                        // final type therefore comes from the chain of all validations of all
                        // triggers, run in configuration order.
                        type = validation.Instance.Validate(validationData, validation.Parameter.ToArray(), type);
                    }
                }


                CachedMediaItem cacheMedia;

                switch (args.EventType)
                {
                    //New metadata should invalidate item regardless of its state (create or update)
                    // argument for this is list of metadata argument objects.
                    case InRiverEventEnum.MetadataStored:
                        // Uses the first metadata argument's VersionId; an empty list gives
                        // version 0.
                        var versionId = JsonConvert.DeserializeObject<List<MetadataArgument>>(validationData.Json).FirstOrDefault()?.VersionId ?? default(int);
                        cacheMedia = InRiverCache.GetMediaByVersion(versionId, true);
                        break;
                    //New media item is created (but will not be published) or all sorts of other updates
                    case InRiverEventEnum.MediaItemStored:
                    case InRiverEventEnum.MediaItemCreated:
                    case InRiverEventEnum.CreateResource:
                    case InRiverEventEnum.UpdateResource:
                        // A null IntArg throws here, and the catch below logs it.
                        var itemId = validationData.IntArg.Value;
                        cacheMedia = InRiverCache.GetMediaById(itemId, true);
                        break;
                    //Media item alters version (the one we follow) and we need to echo message
                    case InRiverEventEnum.MediaVersionAltered:
                        var newVer = JsonConvert.DeserializeObject<MediaVersionArgument>(validationData.Json).NewVersionId;
                        cacheMedia = InRiverCache.GetMediaByVersion(newVer, true);
                        break;
                    //Catch all other events
                    default:
                        // Events with no cached media, such as MediaItemDeleted, continue with
                        // null.
                        cacheMedia = null;
                        break;
                }

                /////////////////////
                //*Workflow handler*/
                /////////////////////
                if (args.EventType == InRiverEventEnum.MediaItemStored
                    || args.EventType == InRiverEventEnum.MetadataStored
                    || args.EventType == InRiverEventEnum.MediaVersionAltered)
                {
                    // First stage: decide between create and update and enqueue the follow-up
                    // operation instead of sending anything now.
                    DispatchInRiverArgument createOrUpdateArgument = null;

                    if (cacheMedia == null)
                    {
                        Log.Warn($"Media was not cached!!,  event: {args.EventType}, triggerType: {type}");
                    }

                    // The IsQueued flag lets only one follow-up be enqueued per cached item, even
                    // when several stored or altered events arrive for it.
                    if (cacheMedia == null || cacheMedia.IsQueued) return true; //Will be handled later, or not handled at all

                    switch (type)
                    {
                        case TriggerType.None:
                        case TriggerType.Delete:
                            return true; //Do nothing since workflow not supported for delete events

                        case TriggerType.Create:
                            // The follow-up carries the media item id, which the CreateResource
                            // and UpdateResource case above uses to look up the cache by id.
                            createOrUpdateArgument = new DispatchInRiverArgument(InRiverEventEnum.CreateResource, cacheMedia.MediaItem.Id);
                            break;

                        case TriggerType.Update:
                            createOrUpdateArgument = new DispatchInRiverArgument(InRiverEventEnum.UpdateResource, cacheMedia.MediaItem.Id);
                            break;
                    }

                    //Do the following one..
                    cacheMedia.IsQueued = true;
                    // The entry is marked and saved as queued before the follow-up is created.
                    cacheMedia.Update();

                    _queuedOperationRepository.Create(QueuedOperations.DispatchInRiver, createOrUpdateArgument);
                    return true;
                }

                //Only enter distribution workflow after update from createupdatehandler
                if (args.EventType == InRiverEventEnum.CreateResource
                    || args.EventType == InRiverEventEnum.UpdateResource)
                {
                    // Second stage: runs only for the follow-up operations enqueued above.
                    if (cacheMedia == null) return true; //Was already disposed..Refused in criteria.
                    type = args.EventType == InRiverEventEnum.CreateResource ? TriggerType.Create : TriggerType.Update;

                    //Get all we need from CacheMedia before it is destroyed...

                    IvClient = IvClientFactory.GetSdkClient();
                    IvClient.PublishIdentifier = RemoteConfiguration.QuasaRoSettings.PublishIdentifier;
                    // The cache entry is removed here, and from this point only data queried
                    // through the SDK client is used.
                    cacheMedia.Remove();

                    var mediaItem = IvClient.Query<MediaItem>().Where(m => m.Id == args.IntArg).Include(m => m.Metadata).FirstOrDefault();

#region Criteria - filtering media instance
                    //Workflow for Create or Update
                    //Check criteria, if all OK(anyone exited all),continue, else abort
                    if (!RemoteConfiguration.QuasaRoSettings.Criterias.All(c => EvaluateCriteria(mediaItem, c))) return true;
#endregion


#region Fix missing version

                    Log.Debug($"{args}, TriggerType: {type}");

                    var quasaroMedia = IvClient.Query<InRiverMedia>()
                        .Where(mi => mi.Id == args.IntArg)
                        .Include(m => m.Metadata);

                    if (type == TriggerType.Create)
                    {
                        // Create dispatches add UsedOn publish details to the query, with group
                        // "inriver" and the publish identifier as URL.
                        quasaroMedia = quasaroMedia.UsedOn(new PublishDetailsData
                        {
                            GroupId = "inriver",
                            Text = "InRiver plugin",
                            Url = IvClient.PublishIdentifier
                        });
                    }

#endregion



                    // The saves below run inside this context, so the events they raise are
                    // dropped by Instance_Trigger.
                    using (new Context<SyncState>(new SyncState {IgnoreEvent = true}))
                    {
                        var image = quasaroMedia.FirstOrDefault();
                        var thumb = image.GetThumbnailWithFallback();

                        if (image == null)
                        {
                            throw new ApplicationException(string.Format("Could not get mediaitem with Id {0}.",
                                args.IntArg));
                        }

                        var mddCreated = GetCreatedInriverMdd();

                        var mb = (MetadataBoolean)(image.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == mddCreated.Id));

                        // An item without the flag gets one set to false and saved, so the check
                        // below then treats it as not yet sent.
                        if (mb == null)
                        {
                            mb = (MetadataBoolean)(
                                Metadata.CreateInstance(mddCreated)
                            );

                            mb.Value = false;
                            image.Metadata.Add(mb);
                            // Metadata with null values is dropped before each save.
                            image.Metadata = image.Metadata.Where(m => m.Value != null).ToList();
                            _mediaService.Save(new List<MediaItem> { image },
                                 MediaServiceSaveOptions.Metadata);
                        }

                        // On the first dispatch the flag is switched to true and the type is
                        // forced to Create. For example, an item whose first follow-up was
                        // UpdateResource is still sent as a create message; later dispatches find
                        // true and keep their own type.
                        if (mb.BooleanValue == false)
                        {
                            mb.Value = true;
                            image.Metadata = image.Metadata.Where(m => m.Value != null).ToList();
                            _mediaService.Save(new List<MediaItem> { image },
                                 MediaServiceSaveOptions.Metadata); //Update that object has been transfered to IV)
                            type = TriggerType.Create; // Fix update happening due to update in inriver(the owner of metadata changes to MediaAPV)
                        }

#region Start distribution to SB
                        if (type == TriggerType.Create)
                        {
                            // A create message carries the name without extension, MIME types,
                            // original size and absolute original and thumbnail URLs.
                            var contract = new QuasaroCreateEvent
                            {
                                MediaItemId = image.Id,
                                MediaName = Path.GetFileNameWithoutExtension(image.OriginalMedia.Name),
                                OriginalMimeType = image.OriginalMedia.ContentType, 
                                ThumbnailMimeType = thumb.ContentType,
                                OriginalWidth = image.OriginalWidth,
                                OriginalHeight = image.OriginalHeight,
                                OriginalUrl = new Uri(_ivBaseUri, image.OriginalMedia.Url).AbsoluteUri,
                                ThumbnailUrl = new Uri(_ivBaseUri, thumb.Url).AbsoluteUri
                            };

                            //Map metadata to contract
                            foreach (var entity in RemoteConfiguration.QuasaRoSettings.Entities)
                            {
                                var md = image.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == entity.MdDefinitionId);

                                // For creates, mapped metadata with no value is left out.
                                if (md == null || md.Value == null) continue;

                                contract.Metadata.Add(new DynamicMetadata
                                {
                                    DefinitionName = entity.Name,
                                    MetadataDefinitionId = md.MetadataDefinitionId,
                                    DefinitionType = entity.Type,
                                    Value = md.GetTypedValue(entity.Type)
                                });
                            }

                            SendMessageToSb(contract);
                        }
                        else if (type == TriggerType.Update)
                        {
                            var contract = new QuasaroUpdateEvent
                            {
                                MediaItemId = image.Id,
                                OriginalWidth = image.OriginalWidth,
                                OriginalHeight = image.OriginalHeight,
                                OriginalUrl = new Uri(_ivBaseUri, image.OriginalMedia.Url).AbsoluteUri,
                                ThumbnailUrl = new Uri(_ivBaseUri, thumb.Url).AbsoluteUri
                            };

                            //Map metadata to contract
                            foreach (var entity in RemoteConfiguration.QuasaRoSettings.Entities)
                            {
                                var md = image.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == entity.MdDefinitionId);

                                // Configured entities that the item has no metadata for are
                                // skipped.
                                if (md == null) continue; //Not found -> continue
                                var entityType = entity.Type.ToLower();

                                //Continue if no values are set but accept numbers set to 0
                                if (md.Value == null && entityType != "string" && entityType != "array" && entityType != "cvl")
                                    continue;

                                contract.Metadata.Add(new DynamicMetadata
                                {
                                    DefinitionName = entity.Name,
                                    MetadataDefinitionId = md.MetadataDefinitionId,
                                    DefinitionType = entity.Type,
                                    Value = md.GetTypedValue(entity.Type)
                                });
                            }


                            SendMessageToSb(contract);
                        }
                        else
                        {
                            Log.Debug("Distribution aborted...");
                            return true;
                        }
#endregion
                    }
                }
                else if (args.EventType == InRiverEventEnum.MediaItemDeleted)
                {
                    // Delete messages are sent only when validation resolved the type to Delete.
                    if (type == TriggerType.None) return true;

                    //Delete
                    if (type == TriggerType.Delete)
                    {
                        // One delete message is sent per id in the argument's id list.
                        foreach (var i in args.IntListArg)
                        {
                            var message = new QuasaroDeleteEvent { MediaItemId = i };

                            SendMessageToSb(message);
                        }
                        return true;
                    }

                }


                return true;
            }
            catch (Exception ex)
            {
                // Failures are only logged; returning true means the catch returns the same value
                // as success.
                Log.Error($"Dispatch failed {args}", ex);
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Supports only the "istrue" criterion type, ignoring case. It passes only when the item's
        /// metadata for the definition holds a Boolean true; missing metadata, a non-Boolean value
        /// or any other criterion type gives false.
        /// </summary>
        private bool EvaluateCriteria(MediaItem item, InRiverCriteria criteria)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            if (criteria == null)
                throw new ArgumentNullException(nameof(criteria));

            // Evaluate isTrue criteria
            var md = item.Metadata?.FirstOrDefault(m => m.MetadataDefinitionId == criteria.MdDefinitionId);
            if (md == null)
                return false;

            if (criteria.Type?.ToLower() == "istrue")
                if (md.Value?.GetType().Name == "Boolean")
                    return (bool)md.Value;

            return false;
        }

        /// <summary>
        /// Finds the flag definition by exact name among system Boolean definitions and creates and
        /// saves it when absent. It runs on every dispatch that reaches it.
        /// </summary>
        private MetadataDefinition GetCreatedInriverMdd()
        {
            var lstMd = _mddService.Find(new MetadataDefinitionQuery
            {
                Filter = new MetadataDefinitionFilter()
                {
                    MetadataDefinitionType = MetadataDefinitionTypes.System,
                    MetadataType = MetadataTypes.Boolean
                }
            });

            var mdCreatedInInRiver = lstMd.FirstOrDefault(m => m.Name == CreatedInInRiverString);



            if (mdCreatedInInRiver == null)
            {
                mdCreatedInInRiver = new MetadataDefinition()
                {
                    Name = CreatedInInRiverString,
                    Description = "Item is created in Inriver (yes/no)",
                    MetadataType = MetadataTypes.Boolean,
                    MetadataDefinitionType = MetadataDefinitionTypes.System
                };
                _mddService.Save(mdCreatedInInRiver);
            }

            return mdCreatedInInRiver;
        }

        /// <summary>
        /// Opens a new queue client and writer for each message and disposes both afterwards. Send
        /// errors are logged and not rethrown, so a delete loop continues with the next id.
        /// </summary>
        private static void SendMessageToSb(QuasaroEvent evt)
        {
            try
            {
                Log.Debug("Sending message to SB: '" + JsonConvert.SerializeObject(evt) + "'");

                using (var client = new ServicebusQueueClient(RemoteConfiguration.QuasaRoSettings.ConnectionStrings.InriverSb))
                using (var writer = client.CreateQueueWriter())
                {
                    writer.SendMessage(evt);
                }
            }
            catch (Exception e)
            {
                Log.Error("Sending to SB failed.", e);
            }
        }

    }
}
