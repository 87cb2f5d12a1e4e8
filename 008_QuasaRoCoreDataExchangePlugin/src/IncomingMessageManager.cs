/*
 * Listens on a Service Bus queue and applies incoming messages to the media store. The constructor
 * builds the media service channel and the queue client from the instance's remote settings, and
 * Create must be called afterwards to register the message handler. Client messages update
 * members. Hub messages are checked for a non-200 status or a failure flag, and when the file
 * already existed at the external hub, a boolean created-at-client metadata is set on the media
 * item. It is loaded fresh through GetMediaItem and saved through the same media service.
 */
using Azure.Messaging.ServiceBus;
using QuasaRo.Client;
using ClientFactory = QuasaRo.Core.Common.Client.ClientFactory;
using MethodCallContext = QuasaRo.InRiverPlugin.Common.Models.MethodCallContext;
using MethodResult = QuasaRo.InRiverPlugin.Common.Models.MethodResult;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.Logging;
using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.DataExchange.Common.Messages;
using QuasaRo.DataExchange.Common.Models;
using QuasaRo.DataExchange.Common.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.DataExchangePlugin
{
    public partial class IncomingMessageManager
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(IncomingMessageManager));
        private IDataExchangePluginInstance Instance { get; set; }
        private IMediaService _mediaService { get; set; }
        private ServicebusQueueClient SbQueueClient { get; }
        private ServicebusQueueClient.QueueProcessor SbQueueProcessor { get; set; }

        internal static bool InternalUpdateLock = false;

        public IncomingMessageManager(IDataExchangePluginInstance instance)
        {
            var client = ClientFactory.GetSdkClient();
            Instance = instance;
            _mediaService = client.CreateChannel<IMediaService>();
            SbQueueClient = new ServicebusQueueClient(instance.RemoteConfiguration.QuasaRoSettings.ConnectionStrings.QuasaroSb);
        }

        public void Create()
        {
            // The handler returns true after completing the message and false when any step
            // throws; in the failure case the message is not completed, and the error is logged
            // along with the collected method result.
            SbQueueProcessor = SbQueueClient.CreateQueueProcessor(args =>
            {
                using (var ctx = new MethodCallContext("Members was successfully applied."))
                {
                    try
                    {
                        var quasaroEvent = args.Message.ToQuasaroEvent();

                        // An event of neither type passes through the switch untouched and is
                        // still completed below.
                        switch (quasaroEvent)
                        {
                            case ClientMessageEvent clientMessageEvent:
                                _log.Debug(string.Format("Converted incoming json: {0}", args.Message.Body));
                                AddOrUpdateMembers(ctx, clientMessageEvent);
                                break;
                            case HubMessageEvent hubMessageEvent:

                                // Any status other than 200 is recorded in the call context and
                                // raised as an exception, so the catch below logs it and skips
                                // completion.
                                if (hubMessageEvent.StatusCode != 200)
                                {
                                    ctx.Errors.Add(new MethodResult
                                    {
                                        Status = "Error",
                                        Message = string.Format("Received a Code={0} with Message='{1}'.", hubMessageEvent.StatusCode, hubMessageEvent.StatusMessage)
                                    });
                                    throw new ApplicationException("Operation failed!");
                                }

                                // Tests the Failure bit, so any event type whose flags include
                                // Failure takes this branch, not only Failure on its own.
                                if ((hubMessageEvent.EventType & InboundEventType.Failure) == InboundEventType.Failure)
                                {
                                    ctx.Errors.Add(new MethodResult
                                    {
                                        Status = "Error",
                                        Message = string.Format("Received a '{0}' event for MediaItemId={1}!", hubMessageEvent.EventType, hubMessageEvent.MediaItemId)
                                    });
                                    throw new ApplicationException("Operation failed!");
                                }
                                if (hubMessageEvent.EventType == InboundEventType.FileExistedAtExternalHub)
                                {
                                    SetCreatedAtClientMdd(hubMessageEvent, true);
                                }
                                _log.Debug(hubMessageEvent.StatusMessage);
                                break;
                        }
                        // Completed only once handling has succeeded.
                        args.CompleteMessageAsync(args.Message).GetAwaiter().GetResult();
                        _log.Debug(JsonConvert.SerializeObject(ctx.MethodResult));
                    }
                    catch (Exception e)
                    {
                        _log.Error(JsonConvert.SerializeObject(ctx.MethodResult), e);
                        return false;
                    }
                    return true;
                }
            });
        }

        /// <summary>
        /// Requires the item to exist and any existing metadata for Instance.CreatedAtClientMdd to
        /// be a MetadataBoolean; otherwise this throws ApplicationException, or the cast throws
        /// InvalidCastException.
        /// </summary>
        private void SetCreatedAtClientMdd(HubMessageEvent evt, bool value)
        {
            var mdd = Instance.CreatedAtClientMdd;
            
            var mediaItem = GetMediaItem(evt.MediaItemId);
            if (mediaItem == null)
            {
                throw new ApplicationException($"Mediaitem with id={evt.MediaItemId} could not be found!!");
            }
            if (mediaItem.Metadata == null)
            {
                mediaItem.Metadata = new List<Metadata>();
            }

            var current = (MetadataBoolean)mediaItem.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == mdd.Id);
            // When the item has no such metadata, it is first added with false and saved. With
            // value true this means two saves, first false and then true, because the comparison
            // below then sees a difference.
            if (current == null)
            {
                current = (MetadataBoolean) Metadata.CreateInstance(mdd);
                current.Value = false;
                mediaItem.Metadata.Add(current);
                _mediaService.Save(new List<MediaItem> {mediaItem}, MediaServiceSaveOptions.Default);
            }

            if (value != current.BooleanValue || current.Value == null) // if they are different
            {
                current.Value = value;
                _mediaService.Save(new List<MediaItem> { mediaItem }, MediaServiceSaveOptions.Default);
            }
            // Only the in-memory item is trimmed of null-valued metadata; nothing is saved again.
            mediaItem.Metadata = mediaItem.Metadata.Where(m => m.Value != null).ToList();
        }

        /// <summary>
        /// Keys that match no known language are skipped. A known language with no multilingual
        /// metadata, or a list with no language-less entry, makes First throw
        /// InvalidOperationException.
        /// </summary>
        public static void SetMultiLingualValue(List<Metadata> metadataList, Dictionary<string, string> multiLangValue, List<Language> languageList, string defaultLanguage)
        {
            foreach (var pair in multiLangValue)
            {
                var lang = languageList.FirstOrDefault(l => l.LanguageCode == pair.Key);
                if (lang != null)
                {
                    var meta = metadataList.First(m => m.IsMultilingual && m.LanguageId == lang.Id);
                    meta.Value = pair.Value;
                }
            }

            // Prefers the default language's value, otherwise takes the first key. For {de: Haus,
            // en: House} with default "en" this writes House; with default "fr" it writes the
            // value of whichever key the dictionary enumerates first. An empty dictionary writes
            // nothing.
            var defValue = multiLangValue.Keys.FirstOrDefault(k => k == defaultLanguage) ??
                            multiLangValue.Keys.FirstOrDefault();

            if (defValue != null)
            {
                var defMeta = metadataList.First(m => !m.LanguageId.HasValue);
                defMeta.Value = multiLangValue[defValue];
            }
        }

        /// <summary>
        /// Queries the media service by id, populating only the created-at-client metadata, and
        /// returns null when nothing is found.
        /// </summary>
        private MediaItem GetMediaItem(int mediaItemId)
        {
            var query = new MediaItemQuery
            {
                Filter = new MediaItemFilter {Id = new List<int> {mediaItemId}},
                Populate = new MediaItemPopulationQuery
                {
                    Metadata = new List<MetadataQuery>()
                },
                IgnoreClientCache = true // due to our hacking of the media cache
            };

            query.Populate.Metadata.Add(new MetadataQuery
            {
                Filter = new MetadataFilter {MetadataDefinitionId = Instance.CreatedAtClientMdd.Id}
            });

            return _mediaService.Find(query).FirstOrDefault();
        }

    }

    internal class SyncState
    {
        public bool IgnoreEvent { get; set; }
    }
}
