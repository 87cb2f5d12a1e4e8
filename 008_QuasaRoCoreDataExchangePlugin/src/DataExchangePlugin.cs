/*
 * Turns cache events into queued data exchange operations and later hands those operations to
 * every activated plugin instance. Init must run first: it builds one instance per activated
 * configuration and, only if there is at least one, gets the repository, registers this class as a
 * queue dispatcher and subscribes to cache events. Instance_Trigger enqueues a
 * DispatchDataExchange operation for each matching event. The queue job then calls
 * HandleOperation, which deserializes the argument and passes it to each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.DataExchangePlugin.Configuration;
using QuasaRo.Core.DataExchangePlugin.Store;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Service.Jobs;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataExchangePlugin
{
    public class DataExchangePlugin : GenericPluginBase<DataExchangePlugin, DataExchangeConfigurationList>, IQueueDispatcher
    {
        public new static readonly ILog Log = LogManager.GetLogger(typeof(DataExchangePlugin));

        /// <summary>
        /// Filled in Init with one entry per activated configuration and walked in order by
        /// HandleOperation.
        /// </summary>
        List<DataExchangePluginInstance> PluginInstances { get; set; }

        /// <summary>
        /// Assigned only when at least one configuration is activated, which is also the only case
        /// in which events are hooked and operations dispatched.
        /// </summary>
        IQueuedOperationRepository _queuedOperationRepository;


        public override void Init(IServiceFactory serviceFactory)
        {
            base.Init(serviceFactory);

            PluginInstances = new List<DataExchangePluginInstance>();

            var dataExchangeConfigurations = Configuration.Instances.Where(i => i.Activated);

            foreach (var instanceConfig in dataExchangeConfigurations)
            {
                PluginInstances.Add(new DataExchangePluginInstance(instanceConfig));
            }

            if (dataExchangeConfigurations.Count() > 0)
            {
                _queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();

                ProcessQueuedOperationsJob.RegisterQueueDispatcher(this);

                CacheEventHub.Instance.Trigger += Instance_Trigger;
            }
        }

        private void Instance_Trigger(object sender, CacheEventArgs e)
        {
            // A SyncState context flagged IgnoreEvent suppresses enqueuing for events raised
            // during its work.
            if (Context<SyncState>.CurrentInstanceOrDefault(null) != null && Context<SyncState>.CurrentContext.Instance.IgnoreEvent)
            {
                //Ignore all events triggered that is the result of other items being triggered (to avoid a loop)
                return;
            }

            // Parsing is case-insensitive; cache event types with no same-named
            // DataExchangeEventEnum member are dropped.
            if (Enum.TryParse<DataExchangeEventEnum>(e.EventType.ToString(), true, out var cacheEvent))  //Matching events has same names
            {
                if (cacheEvent == DataExchangeEventEnum.MetadataStored)
                {
                    /* Metadata will often be cached in multiple events
                     * enqueue one event per version
                     */
                    var events = (List<MetadataCacheArgs>)e.Argument;
                    // Example: entries with VersionIds 5, 5 and 7 give two queued operations, one
                    // holding both version-5 entries and one the version-7 entry; a null argument
                    // queues nothing.
                    var versionIds = events?.Select(a => a.VersionId).Distinct().ToList() ?? new List<int>();
                    foreach (var ver in versionIds)
                    {
                        var metadata = events.Where(a => a.VersionId == ver).ToList();
                        var arg = new DispatchDataExchangeArgument(cacheEvent, metadata);
                        Log.Verbose($"Enqueuing new MetadataStored event: {arg.EventType}");
                        _queuedOperationRepository.Create(QueuedOperations.DispatchDataExchange, arg);
                    }
                }
                else
                {
                    var arg = new DispatchDataExchangeArgument(cacheEvent, e.Argument);

                    Log.Verbose($"Enqueuing new event: {arg.EventType}");

                    _queuedOperationRepository.Create(QueuedOperations.DispatchDataExchange, arg);
                }
            }
        }

        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            if (queuedOperation.Operation != QueuedOperations.DispatchDataExchange)
            {
                // Null tells the caller this operation belongs to another dispatcher.
                return default;
            }

            var arg = JsonConvert.DeserializeObject<DispatchDataExchangeArgument>(queuedOperation.Argument);

            bool success = true;
            foreach (var instance in PluginInstances)
            {
                bool? retVal = instance.HandleOperation(_queuedOperationRepository, arg, cancellationToken);

                // A null result counts as success and any false makes the whole result false, but
                // every instance still runs because HandleOperation is called before the combine.
                success = success && retVal.GetValueOrDefault(true);
            }

            return success;

        }
    }
}
