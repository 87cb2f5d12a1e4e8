/*
 * Receives InRiver metadata events from a Service Bus queue and writes their values onto the
 * matching media item's third-party metadata. Create registers a queue handler that deserializes
 * each message, passes it to AddOrUpdateMetadata, and completes the message only after that call
 * returns. AddOrUpdateMetadata first adds any missing metadata instances for each definition type,
 * creating languages as needed. A second pass then sets the values, using SetMultiLingualValue for
 * per-language strings. The finished item is saved while holding InternalUpdateLock, a static lock
 * shared through the internal field, inside a SyncState context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.Client;
using ClientFactory = QuasaRo.Core.Common.Client.ClientFactory;
using ILanguageService = QuasaRo.Common.Services.ILanguageService;
using static QuasaRo.Core.InRiverPlugin.InRiverPlugin;
using QuasaRo.Core.Common.Services;
using QuasaRo.Client.Query;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib;
using QuasaRo.InRiverPlugin.Common.Models;
using Language = QuasaRo.Common.Data.Language;
using QuasaRo.InRiverPlugin.Common.ServiceBus;
using QuasaRo.DataExchange.Common.Util;
using Newtonsoft.Json;
using static System.Threading.Thread;
using Monitor = System.Threading.Monitor;
using TimeSpan = System.TimeSpan;
using QuasaRo.Core.InRiverPlugin.Validation;
using QuasaRo.InRiverPlugin.Common.Validation;

namespace QuasaRo.Core.InRiverPlugin
{
    public class ProductMetadataManager
    {
        /// <summary>
        /// Created lazily by Instance; the constructor is protected, so other code gets the manager
        /// through Instance or a subclass.
        /// </summary>
        private static ProductMetadataManager _instance;

        private ServicebusQueueClient SbQueueClient { get; }

        /// <summary>
        /// Static lock held around the media save; it is internal, so other code in the assembly
        /// can serialize with it. AddOrUpdateMetadata waits at most 200 seconds for it.
        /// </summary>
        internal static readonly object InternalUpdateLock = new object();

        private readonly ILog _log = LogManager.GetLogger(typeof(ProductMetadataManager));

        protected ProductMetadataManager()
        {
            // The queue client is built from the remote settings' connection string, so
            // RemoteConfiguration.QuasaRoSettings must be loaded before Instance is first read.
            SbQueueClient = new ServicebusQueueClient(RemoteConfiguration.QuasaRoSettings.ConnectionStrings.QuasaroSb);
        }

        public void Create()
        {
            // The handler returns true once a message has been handled and completed. It returns
            // false when any step throws, and in that case the message is not completed here and
            // the error is logged with the context's MethodResult.
            SbQueueClient.CreateQueueProcessor(args =>
            {
                var message = args.Message;
                using (var context = new MethodCallContext("Metadata was successfully applied."))
                {
                    try
                    {
                        // The body is read as a string and turned into an InRiverEvent through
                        // InRiverEventConverter, which is given the remote settings.
                        var evt =
                       JsonConvert.DeserializeObject<InRiverEvent>(message.Body.ToString(), new InRiverEventConverter(RemoteConfiguration.QuasaRoSettings));
                        _log.Debug("Converted incoming json: " + JsonConvert.SerializeObject(evt));

                        AddOrUpdateMetadata(context, evt);
                        // Completed only once handling has succeeded.
                        args.CompleteMessageAsync(message).GetAwaiter().GetResult();

                        _log.Debug(JsonConvert.SerializeObject(context.MethodResult));
                    }
                    catch (Exception ex)
                    {
                        _log.Error(JsonConvert.SerializeObject(context.MethodResult), ex);
                        return false;
                    }
                }
                return true;
            });
        }

        public static ProductMetadataManager Instance
        {
            get
            {
                // The first read builds the manager and, through the constructor, its queue
                // client.
                return _instance ?? (_instance = new ProductMetadataManager()); ;
            }
        }

        /// <summary>
        /// Throws on missing settings, a null event or a missing definition. A missing media item
        /// is instead recorded in ctx.Errors, and the method returns without saving.
        /// </summary>
        private void AddOrUpdateMetadata(MethodCallContext ctx, InRiverEvent evt)
        {
            if (RemoteConfiguration.QuasaRoSettings == null)
            {
                throw new ApplicationException("InRiverPlugin.RemoteConfiguration.QuasaRoSettings is missing!");
            }

            if (evt == null)
            {
                throw new ArgumentException("Argument evt is null!");
            }

            var client = ClientFactory.GetSdkClient();

            // Loads the item with its Metadata included, because both passes below read and change
            // that metadata.
            var mediaItem = client.Query<MediaItem>()
                .Include(m => m.Metadata)
                .Where(m => m.Id == evt.MediaItemId)
                .FirstOrDefault();

            if (mediaItem == null)
            {
                ctx.Errors.Add(new MethodResult { Status = "Error", Message = $"MediaItem {evt.MediaItemId} wat not found" });
                return;
            }

            // Only ThirdParty instances are worked on. New instances go into this separate list,
            // not onto the item, until the merge just before saving.
            var mediaMetadata = mediaItem.Metadata.Where(m => m.DefinitionType == MetadataDefinitionTypes.ThirdParty).ToList();

            var dynmdIds = mediaMetadata.Select(mdat => mdat.MetadataDefinitionId).ToArray();

            var lService = client.CreateChannel<ILanguageService>();
            var languages = lService.GetAllLanguages().ToList();

            // Definitions are looked up only by ids already present on the item. With no
            // third-party metadata on the item, the first pass is skipped and the second pass
            // finds no instances to set.
            if (dynmdIds.Length > 0)
            {
                var mdService = client.CreateChannel<IMetadataDefinitionService>();
                var mdds = mdService.Find(new MetadataDefinitionQuery { Filter = new MetadataDefinitionFilter { Id = dynmdIds } });

                foreach (var newMd in evt.Metadata)
                {
                    List<Metadata> newMetadataInstances = new List<Metadata>();
                    var newMdd = mdds.FirstOrDefault(definition => definition.Id == newMd.MetadataDefinitionId);

                    // mdds holds only definitions whose ids are already on the item. An event
                    // value for any other definition therefore ends the whole call with this
                    // exception, before anything is saved.
                    if (newMdd == null)
                    {
                        throw new ApplicationException("Metadatadefinition is missing.");
                    }

                    // Errors while building instances, such as a Value that is not a
                    // Dictionary<string, string>, are logged and skip this entry. Instances added
                    // before the error are still appended below.
                    try
                    {
                        // Type names are compared in lower case; a name matching no case adds
                        // nothing.
                        switch (newMd.DefinitionType.ToLower())
                        {
                            case "array":
                            case "cvl":

                                // Array and CVL values are held in a single MetadataLongString
                                // instance, added only if the item has none for this definition.
                                if (mediaMetadata.All(umd => umd.MetadataDefinitionId != newMdd.Id))
                                {
                                    newMetadataInstances.Add(new MetadataLongString(newMdd));
                                }

                                break;

                            case "stringmap":
                            case "localestring":

                                // Per-language instances need a multilingual definition, so the
                                // definition is switched and saved once before they are created.
                                if (!newMdd.IsMultilingual)
                                {
                                    newMdd.IsMultilingual = true;
                                    mdService.Save(newMdd);
                                }
                                foreach (var pair in (Dictionary<string, string>)newMd.Value)
                                {
                                    _log.Debug($" lang {pair.Key}");

                                    // Language codes that are not known yet are created as they
                                    // are met, and listed so the second pass sets their values.
                                    var lang = languages.FirstOrDefault(l => l.LanguageCode == pair.Key);
                                    if (lang == null)
                                    {
                                        languages.Add(lang = lService.Create(pair.Key));
                                    }

                                    // Adds a per-language instance only if the item has none for
                                    // this definition and language id. Example: values for en and
                                    // de where only en exists add one instance, for de.
                                    if (!mediaMetadata.Any(umd => umd.MetadataDefinitionId == newMdd.Id && (umd.IsMultilingual && umd.LanguageId == lang.Id)))
                                    {
                                        newMetadataInstances.Add(QuasaRo.Common.Data.Metadata.CreateInstance(newMdd, lang.Id));
                                    }
                                }

                                // Besides the per-language instances, one instance with a null
                                // LanguageId is kept; SetMultiLingualValue fills it with the
                                // default-language value.
                                if (mediaMetadata.FirstOrDefault(umd => umd.MetadataDefinitionId == newMdd.Id && umd.LanguageId == null) == null)
                                {
                                    newMetadataInstances.Add(new MetadataString(newMdd));
                                }

                                break;

                            case "string":
                                if (mediaMetadata.All(umd => umd.MetadataDefinitionId != newMdd.Id))
                                {
                                    newMetadataInstances.Add(new MetadataString(newMdd));
                                }
                                break;

                            case "integer":
                                if (mediaMetadata.All(umd => umd.MetadataDefinitionId != newMdd.Id))
                                {
                                    newMetadataInstances.Add(new MetadataInteger(newMdd));
                                }
                                break;


                            case "boolean":
                                if (mediaMetadata.All(umd => umd.MetadataDefinitionId != newMdd.Id))
                                {
                                    newMetadataInstances.Add(new MetadataBoolean(newMdd));
                                }
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error reading dynamic metadata.", e);
                    }

                    // Appending after each event entry lets a later entry for the same definition
                    // see these instances as existing, so they are not added twice.
                    mediaMetadata.AddRange(newMetadataInstances.ToList());
                }
            }

            // The second pass sets values on every instance found for each event entry. Entries
            // whose definition has no instance are skipped.
            foreach (var modMd in evt.Metadata)
            {
                var metdataInstances = mediaMetadata.Where(m => m.MetadataDefinitionId == modMd.MetadataDefinitionId).ToList();

                if (metdataInstances.Count == 0)
                {
                    continue;
                }
                try
                {
                    switch (modMd.DefinitionType.ToLower())
                    {
                        case "stringmap":
                        case "localestring":
                            // Falls back to en when no default language is configured.
                            var defLang = RemoteConfiguration.QuasaRoSettings.DefaultLanguage ?? "en";
                            var multiLangValue = (Dictionary<string, string>)modMd.Value;

                            SetMultiLingualValue(metdataInstances, multiLangValue, languages, defLang);

                            break;

                        default:
                            // Scalar types have one instance per definition, so the value goes on
                            // the first one found.
                            metdataInstances[0].Value = modMd.Value;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Values already set before the failure stay set, and the next entry is still
                    // processed.
                    _log.Error("Error fixing stringmap metadata.", ex);
                }
            }

            // Rebuilds the item's list from all non-third-party metadata plus the worked
            // third-party instances. Instances whose Value is still null are dropped, such as a
            // new instance whose entry failed.
            mediaItem.Metadata = mediaItem.Metadata.Where(m => m.DefinitionType != MetadataDefinitionTypes.ThirdParty).Concat(mediaMetadata.Where(m => m.Value != null)).ToList();

            try
            {
                // IgnoreEvent is set, and the SyncState is placed in a Context that lasts only for
                // the save.
                var syncState = new SyncState { IgnoreEvent = true };

                using (new Context<SyncState>(syncState))
                {
                    bool lockTaken = false;

                    // Waits up to 200 seconds; on timeout lockTaken stays false, which throws
                    // below.
                    Monitor.TryEnter(InternalUpdateLock, TimeSpan.FromSeconds(200.0), ref lockTaken);

                    if (!lockTaken)
                    {
                        throw new ApplicationException("Couldn't get InternalUpdateLock.");
                    }

                    _log.Debug($"Obtained the lock ({CurrentThread.ManagedThreadId})");

                    var mService = client.CreateChannel<IMediaService>();
                    // Saves with MediaServiceSaveOptions.Metadata, sending the merged list built
                    // above.
                    mService.Save(new List<MediaItem> { mediaItem }, MediaServiceSaveOptions.Metadata);
                }
            }
            finally
            {
                // IsEntered guards the exit, because the lock is not held when TryEnter timed out
                // or an exception came before it.
                if (Monitor.IsEntered(InternalUpdateLock))
                {
                    Monitor.Exit(InternalUpdateLock);
                }
            }
        }
        /// <summary>
        /// Writes each pair onto the multilingual instance for its language. It then copies one
        /// value onto the null-language instance: the default language's if present, else the first
        /// key in enumeration order. Example: with default en, {de: A, en: B} gives de=A, en=B and
        /// null-language B, while {de: A} alone gives it A. Codes missing from languageList are
        /// skipped, and First throws if a matching instance is absent.
        /// </summary>
        public static void SetMultiLingualValue(List<Metadata> metadataList, Dictionary<string, string> multiLangValue, List<Language> languageList, string defaultLanguage)
        {
            foreach (var pair in multiLangValue)
            {
                var lang = languageList.FirstOrDefault(l => l.LanguageCode == pair.Key);

                if (lang != null)
                {
                    metadataList.First(m => m.IsMultilingual && m.LanguageId == lang.Id).Value = pair.Value;
                }
            }
            var langCode = multiLangValue.Keys.FirstOrDefault(k => k == defaultLanguage) ?? multiLangValue.Keys.FirstOrDefault();
            // langCode is null only for an empty dictionary, in which case the null-language
            // instance is left unchanged.
            if (langCode != null)
            {
                metadataList.First(m => m.LanguageId == null).Value = multiLangValue[langCode];
            }
        }
    }
}
