/*
 * Turns cache change events into queued operations and later forwards them to a remote reader
 * service. Init subscribes Instance_Trigger to the cache event hub and registers the plugin as a
 * queue dispatcher. Each matching event is mapped to one of the plugin's own event types, stored
 * through the queued operation repository as an EventArgument, and followed by a delayed job
 * trigger. When the queue job hands a row back through HandleOperation, the row is deserialized
 * and passed to PluginInstance, which builds a change request for each id and posts it through
 * QuasaRoReaderClient. A failed post surfaces as a QueuedOperationPostponedException carrying a
 * one-minute delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantavan.Plus.Processor.QuasaRo.Reader.Client;
using Lantavan.Plus.Processor.QuasaRo.Reader.Common;
using System.Threading;
using System.Security.Policy;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Data;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Lib;
using Newtonsoft.Json;
using QuasaRo.Common.Lib.StructureMap;
using System.Diagnostics;
using QuasaRo.Common.Services;
using QuasaRo.Core.PlusProcessorPlugin.Configuration;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.PlusProcessorPlugin
{
    /// <summary>
    /// Cache events are matched to the first group by name, not by number. The members from
    /// CreateAsset on are the types stored in queued rows, so changing a number can change how rows
    /// already stored as JSON read back.
    /// </summary>
    public enum PluginEvents
    {
        None = -1,
        MediaItemCreated = 59,
        MediaItemStored = 12,
        MediaItemDeleted = 13,
        MediaItemUndeleted = 56,
        VaultStored = 25,
        VaultDeleted = 26,
        CategoryDeleted = 1,
        CategoryStored = 0,
        MetadataDefinitionDeleted = 17,
        MetadataDefinitionStored = 16,

        CreateAsset = 1024,
        UpdateAsset = 1025,
        DeleteAsset = 1026,
        CreateVault = 1027,
        UpdateVault = 1028,
        DeleteVault = 1029,
        IndexAllAssets = 1030,
        IndexAllVaults = 1031,
        UpdateCategory = 1032,
        DeleteCategory = 1033,
        UpdateMetadataDefinition = 1034,
        DeleteMetadataDefinition = 1035,
    }

    public class Plugin : GenericPluginBase<Plugin, PluginConfiguration>, IQueueDispatcher
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Plugin));

        /// <summary>
        /// Every row this plugin creates uses this operation kind, and HandleOperation returns null
        /// for rows of any other kind.
        /// </summary>
        private const QueuedOperations PlusProcessorOperation = QueuedOperations.DispatchPlusProcessor;

        IQueuedOperationRepository _queuedOperationRepository = null;
        /// <summary>
        /// The field is static, so one pending trigger is shared by all plugin instances. It is
        /// non-null from scheduling until the job has been triggered.
        /// </summary>
        static Task _triggerTask = null;

        private PluginInstance PluginInstance { get; set; }

        /// <summary>
        /// base.Init must run first because the Activated check reads Configuration from it. An
        /// inactive plugin returns with no instance, no dispatcher registration and no event
        /// subscription.
        /// </summary>
        public override void Init(IServiceFactory serviceFactory)
        {
            base.Init(serviceFactory);

            if (!Configuration.Activated)
                return;

            try
            {
                // A missing URL, key or secret throws here, before registration and subscription.
                // The catch below only logs it, so the plugin then neither queues nor dispatches.
                PluginInstance = new PluginInstance(Configuration);
                _queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
                
                ProcessQueuedOperationsJob.RegisterQueueDispatcher(this);

                // Subscribing comes last, so the repository is already set when the first event
                // reaches Instance_Trigger.
                CacheEventHub.Instance.Trigger += Instance_Trigger;
            }
            catch (Exception e)
            {
                Log.Error("Error initializing the PlusProcessorPlugin", e);
            }
        }

        private void Instance_Trigger(object sender, DataAccess.Repositories.CacheEventArgs e)
        {
            // Parsing is by name and ignores case, so a cache event whose name matches no member
            // is dropped silently.
            if (!Enum.TryParse(e.EventType.ToString(), true, out PluginEvents pluginEvent))
                return;

            // Changes made by a caller holding the configured SDK user's client claim are not
            // queued.
            if (ApiUserStateContext.HasClientIdentityClaim(Configuration.IvrdSdkUser))
            {
                Log.Debug($"The event, {e.EventType}, was caused by an Quasaro Writer. Aborting...");
                return;
            }

            // An int gives a single id and an int sequence gives several. Any other argument
            // leaves this null; the row is still queued, and PluginInstance.HandleOperation later
            // logs the missing id and drops it.
            IdArgument args = null;
            if (e.Argument is int id)
                args = new IdArgument(id);
            else if (e.Argument is IEnumerable<int> ids)
                args = new IdArgument(ids);

            // The None and default branches return before the trigger is scheduled, so only events
            // that were enqueued schedule one.
            switch (pluginEvent)
            {
                case PluginEvents.None:
                    return;

                case PluginEvents.MediaItemCreated:
                    CreateAndEnqueueEvent(PluginEvents.CreateAsset, args);
                    break;

                case PluginEvents.MediaItemStored:
                case PluginEvents.MediaItemUndeleted:
                    CreateAndEnqueueEvent(PluginEvents.UpdateAsset, args);
                    break;

                case PluginEvents.MediaItemDeleted:
                    CreateAndEnqueueEvent(PluginEvents.DeleteAsset, args);
                    break;

                case PluginEvents.VaultStored:
                    CreateAndEnqueueEvent(PluginEvents.UpdateVault, args);
                    break;

                case PluginEvents.VaultDeleted:
                    CreateAndEnqueueEvent(PluginEvents.DeleteVault, args);
                    break;

                case PluginEvents.CategoryDeleted:
                    CreateAndEnqueueEvent(PluginEvents.DeleteCategory, args);
                    break;

                case PluginEvents.CategoryStored:
                    CreateAndEnqueueEvent(PluginEvents.UpdateCategory, args);
                    break;

                case PluginEvents.MetadataDefinitionDeleted:
                    CreateAndEnqueueEvent(PluginEvents.DeleteMetadataDefinition, args);
                    break;

                case PluginEvents.MetadataDefinitionStored:
                    CreateAndEnqueueEvent(PluginEvents.UpdateMetadataDefinition, args);
                    break;

                // This branch also catches names from the plugin's own range, such as CreateAsset,
                // if a cache event ever carries one.
                default:
                    Log.Warn($"An invalid event type was found, {pluginEvent}. Aborting...");
                    return;

            }
            ScheduleJobTrigger(500);
        }

        /// <summary>
        /// At most one delayed trigger exists at a time. Calls made while one is pending only log,
        /// and their rows wait for the pending trigger's job run.
        /// </summary>
        private static void ScheduleJobTrigger(int ms)
        {
            if (_triggerTask != null)
            {
                Log.Debug("A job trigger is already active - aborting!");
                return;
            }

            Log.Debug("Scheduling job trigger!");
            _triggerTask = Task.Run(() =>
            {
                // The ms delay (500 from Instance_Trigger) lets several events in a burst land in
                // the queue before the job is triggered.
                Task.Delay(ms).Wait();
                Log.Debug("Triggering recurring jobs...");
                IVObjectFactory.GetInstance<QuasaRo.Abstractions.IScheduledJobEngine>().TriggerJob(nameof(ProcessQueuedOperationsJob));
                // Clearing the field after the job is triggered lets the next event schedule a
                // fresh trigger.
                _triggerTask = null;
            });
        }

        /// <summary>
        /// Enqueues the provided event for later processing.
        /// </summary>
        /// <param name="eventType">The type of the event</param>
        /// <param name="argument">The argument of that action, has to be serializeable.</param>
        private void CreateAndEnqueueEvent(PluginEvents eventType, IdArgument argument)
        {
            // The IdArgument is stored as the untyped Argument, so after the round trip through
            // JSON it has to be read back with CastAs<IdArgument>.
            var args = new EventArgument(eventType, argument);

            Log.Debug($"{eventType} => enqueuing new operation: {args.EventType}");
            _queuedOperationRepository.Create(PlusProcessorOperation, args);
        }

        //----------------------------------------------------------
        //  The Interface for the ProcessQueuedOperationsJob
        //----------------------------------------------------------

        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            // Both enum values are compared as integers.
            if ((int)queuedOperation.Operation != (int)PlusProcessorOperation)
                return null;

            // JsonConvert leaves the object-typed Argument as a JToken, which EventArgument.CastAs
            // expects.
            var args = JsonConvert.DeserializeObject<EventArgument>(queuedOperation.Argument);

            // When the plugin is inactive or failed to initialize, PluginInstance is null and the
            // row counts as handled without any send.
            return PluginInstance?.HandleOperation(_queuedOperationRepository, args, cancellationToken) ?? true;
        }
    }

    /// <summary>
    /// Owns the reader client and converts one queued EventArgument into one or more change
    /// requests.
    /// </summary>
    public class PluginInstance
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(PluginInstance));

        private QuasaRoReaderClient ReaderClient { get; }

        internal PluginConfiguration Configuration { get; set; }

        public PluginInstance(PluginConfiguration configuration)
        {
            Configuration = configuration;

            // An inactive configuration leaves ReaderClient null, and SendMessageToPPP then
            // returns without posting.
            if (!Configuration.Activated)
                return;

            Log.Debug("****************************************");
            Log.Debug("*  Initializing Plus Processor plugin  *");
            Log.Debug("****************************************");

            if  (string.IsNullOrWhiteSpace(Configuration.ServiceUrl) ||
                 string.IsNullOrWhiteSpace(Configuration.ClientKey) ||
                 string.IsNullOrWhiteSpace(Configuration.ClientSecret))
            {
                throw new ApplicationException("Mandatory configuration is missing for the 'Plus Processor Plugin'!");
            }

            // Create the client to the webservice
            Log.Debug("Trying to create the QuasaRoReaderClient...");

            // A missing Timeout falls back to 3000, and SSL errors are not ignored.
            var options = Microsoft.Extensions.Options.Options.Create(new QuasaRoReaderClientOptions()
            {
                ClientId = Configuration.ClientKey,
                ClientSecret = Configuration.ClientSecret,
                IgnoreSslErrors = false,
                ServiceUrl = Configuration.ServiceUrl,
                Timeout = Configuration.Timeout ?? 3000
            });

            ReaderClient = new QuasaRoReaderClient(options);
        }

        /// <summary>
        /// Returns true in every path that ends here. A postponement exception from
        /// SendMessageToPPP passes through the catch filter to the caller instead.
        /// </summary>
        public bool? HandleOperation(IQueuedOperationRepository repo, EventArgument args, ICancellationToken cancellationToken)
        {
            try
            {
                var evt = new QuasaRoChangeRequest();

                // Only the plugin's own event range is handled. There is no create case for
                // categories or metadata definitions.
                switch (args.EventType)
                {
                    case PluginEvents.CreateAsset:
                        evt.ChangeType = ChangeType.Create;
                        evt.ObjectType = QuasaRoType.Asset;
                        break;

                    case PluginEvents.UpdateAsset:
                        evt.ChangeType = ChangeType.Update;
                        evt.ObjectType = QuasaRoType.Asset;
                        break;

                    case PluginEvents.DeleteAsset:
                        evt.ChangeType = ChangeType.Delete;
                        evt.ObjectType = QuasaRoType.Asset;
                        break;
                    case PluginEvents.IndexAllAssets:
                        evt.ChangeType = ChangeType.IndexAll;
                        evt.ObjectType = QuasaRoType.Asset;
                        break;

                    case PluginEvents.IndexAllVaults:
                        evt.ChangeType = ChangeType.IndexAll;
                        evt.ObjectType = QuasaRoType.Vault;
                        break;

                    case PluginEvents.CreateVault:
                        evt.ChangeType = ChangeType.Create;
                        evt.ObjectType = QuasaRoType.Vault;
                        break;

                    case PluginEvents.UpdateVault:
                        evt.ChangeType = ChangeType.Update;
                        evt.ObjectType = QuasaRoType.Vault;
                        break;

                    case PluginEvents.DeleteVault:
                        evt.ChangeType = ChangeType.Delete;
                        evt.ObjectType = QuasaRoType.Vault;
                        break;

                    case PluginEvents.UpdateCategory:
                        evt.ChangeType = ChangeType.Update;
                        evt.ObjectType = QuasaRoType.Category;
                        break;

                    case PluginEvents.DeleteCategory:
                        evt.ChangeType = ChangeType.Delete;
                        evt.ObjectType = QuasaRoType.Category;
                        break;

                    case PluginEvents.UpdateMetadataDefinition:
                        evt.ChangeType = ChangeType.Update;
                        evt.ObjectType = QuasaRoType.MetadataDefinition;
                        break;

                    case PluginEvents.DeleteMetadataDefinition:
                        evt.ChangeType = ChangeType.Delete;
                        evt.ObjectType = QuasaRoType.MetadataDefinition;
                        break;

                    default:
                        // This exception is caught by the handler below, logged, and the row then
                        // returns true.
                        throw new InvalidOperationException($"Illegal event type in queued operation => {args.EventType}");
                }

                if (evt.ChangeType != ChangeType.IndexAll)
                {
                    // For all other events, we need an object id
                    var objectId = args.CastAs<IdArgument>();
                    // A row queued without an int argument ends here and is dropped after the log
                    // line.
                    if (objectId == null || !objectId.Ids.Any())
                    {
                        Log.Error($"Object Id is missing!!,  event: {args.EventType}");
                        return true;
                    }
                    // Each id is sent as a change of its own.
                    foreach (var id in objectId.Ids)
                    {
                        // One request object is reused and only its Id changes. For ids [3,7], 3
                        // is posted and then 7; if the post for 7 fails, the exception leaves the
                        // loop after 3 has already been sent.
                        evt.Id = id;
                        SendMessageToPPP(evt);
                    }
                    return true;
                }

                // Now send the message to PP+
                SendMessageToPPP(evt);
            }
            catch(Exception e) when (!(e is QueuedOperationPostponedException))
            {
                // The filter lets QueuedOperationPostponedException escape, so only failed sends
                // reach the caller as postponements.
                Log.Error($"Dispatch failed {args}", e);
            }

            // True after any other failure too, so only a failed send is retried.
            return true;
        }

        /// <summary>
        /// Stamps the debug flag, logs the request as JSON, and posts it synchronously.
        /// </summary>
        private void SendMessageToPPP(QuasaRoChangeRequest evt)
        {
            if (ReaderClient == null)
                return;

            try
            {
                // The Debug setting travels with every request as DebugOnly.
                evt.DebugOnly = Configuration.Debug;

                Log.Debug("Sending message to PPP: '" + Newtonsoft.Json.JsonConvert.SerializeObject(evt) + "'");

                // Blocks the job thread until the post completes; a failure postpones the queued
                // row, which is sent again later.
                ReaderClient.PostChangeAsync(evt, default).Wait();
            }
            catch (Exception e)
            {
                Log.Error("Sending to PPP failed.", e);
                // Every failure in the try block, including the AggregateException from Wait,
                // becomes a postponement of one minute that keeps the original exception as its
                // inner one.
                throw new QueuedOperationPostponedException("Cannot send the change to PPP right now", TimeSpan.FromMinutes(1), e);
            }

        }
    }
}
