using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Lib;
using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.DataExchange.Common.Messages;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using MethodCallContext = QuasaRo.InRiverPlugin.Common.Models.MethodCallContext;
using MethodResult = QuasaRo.InRiverPlugin.Common.Models.MethodResult;

namespace QuasaRo.Core.DataExchangePlugin
{
    public partial class IncomingMessageManager
    {
        /// <summary>
        /// Writes the inbound metadata members of a client message to the media item's metadata (the member id is the
        /// metadata definition id) and saves them without raising a new exchange event.
        /// </summary>
        private void AddOrUpdateMembers(MethodCallContext ctx, ClientMessageEvent evt)
        {
            var settings = Instance.RemoteConfiguration.QuasaRoSettings;
            var members = evt.Members
                .Where(m => settings.InboundMembers.Any(im => im.MemberId == m.MemberId && im.Type == m.Type && im.Type <= DataExchangeMemberTypes.Metadata))
                .ToList();
            if (members.Count == 0)
            {
                return;
            }

            var client = ClientFactory.GetSdkClient();
            var query = new MediaItemQuery
            {
                Filter = new MediaItemFilter { Id = new List<int> { evt.MediaItemId } },
                Populate = new MediaItemPopulationQuery { Metadata = members.Select(m => new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionId = m.MemberId } }).ToList() },
                IgnoreClientCache = true
            };
            var mediaItem = _mediaService.Find(query).FirstOrDefault();
            if (mediaItem == null)
            {
                ctx.Errors.Add(new MethodResult { Status = "Error", Message = $"MediaItem {evt.MediaItemId} was not found" });
                throw new ApplicationException("Operation failed!");
            }

            var metadataList = mediaItem.Metadata ?? new List<Metadata>();
            var mdds = client.CreateChannel<IMetadataDefinitionService>().Find(new MetadataDefinitionQuery { Filter = new MetadataDefinitionFilter { Id = members.Select(m => m.MemberId).ToArray() } });
            List<Language> languages = null;

            foreach (var member in members)
            {
                var mdd = mdds.FirstOrDefault(d => d.Id == member.MemberId);
                if (mdd == null)
                {
                    ctx.Errors.Add(new MethodResult { Status = "Error", Message = $"Metadata definition {member.MemberId} ({member.Name}) is missing." });
                    continue;
                }

                var instances = metadataList.Where(m => m.MetadataDefinitionId == mdd.Id).ToList();
                if (member.Value is JObject map && (member.Type == DataExchangeMemberTypes.LocaleString || member.Type == DataExchangeMemberTypes.StringMap))
                {
                    var multiLangValue = map.ToObject<Dictionary<string, string>>();
                    var languageService = client.CreateChannel<ILanguageService>();
                    languages = languages ?? languageService.GetAllLanguages().ToList();
                    foreach (var code in multiLangValue.Keys)
                    {
                        var lang = languages.FirstOrDefault(l => l.LanguageCode == code);
                        if (lang == null)
                        {
                            lang = languageService.Create(code);
                            languages.Add(lang);
                        }

                        if (!instances.Any(m => m.IsMultilingual && m.LanguageId == lang.Id))
                        {
                            instances.Add(Metadata.CreateInstance(mdd, lang.Id));
                        }
                    }

                    if (instances.All(m => m.LanguageId.HasValue))
                    {
                        instances.Add(Metadata.CreateInstance(mdd));
                    }

                    SetMultiLingualValue(instances, multiLangValue, languages, settings.DefaultLanguage ?? "en");
                }
                else
                {
                    if (instances.Count == 0)
                    {
                        instances.Add(Metadata.CreateInstance(mdd));
                    }

                    var token = member.Value as JToken;
                    instances[0].Value = token is JArray array ? string.Join(",", array.Select(a => a.ToString())) : token is JValue value ? value.Value : member.Value;
                }

                metadataList.AddRange(instances.Where(m => !metadataList.Contains(m)));
            }

            mediaItem.Metadata = metadataList.Where(m => m.Value != null).ToList();
            using (new Context<SyncState>(new SyncState { IgnoreEvent = true }))
            {
                _mediaService.Save(new List<MediaItem> { mediaItem }, MediaServiceSaveOptions.Metadata);
            }
        }
    }
}
