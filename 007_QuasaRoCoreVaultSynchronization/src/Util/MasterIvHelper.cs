using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Caching.Memory;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataExchangePlugin.Util;
using QuasaRo.Core.VaultSynchronization.Models;

namespace QuasaRo.Core.VaultSynchronization.Util {

   /// <summary>
   /// Helps synchronization from master side: the master instance at MasterIvUrl, read through the SDK as SdkUser.
   /// </summary>
   public class MasterIvHelper : IvHelper<RemoteMediaItem> {

      private readonly QuasaRoClientOptions _options;
      private readonly IAuthTokenUtil _authUtil;

      public static readonly ILog Log = LogManager.GetLogger(typeof(MasterIvHelper));

      public MasterIvHelper(VaultSyncPluginConfiguration config) : this(new QuasaRoClientOptions {
         Url = new Uri(config.MasterIvUrl.TrimEnd('/') + "/"),
         SdkUser = new CredentialsOptions {Username = config.SdkUser, Password = config.SdkPassword},
         ClientCache = {Disabled = true}
      }) {
      }

      private MasterIvHelper(QuasaRoClientOptions options) : this(options, new IvOAuthTokenUtil(options)) {
      }

      private MasterIvHelper(QuasaRoClientOptions options, IAuthTokenUtil authUtil)
         : base(new QuasaRo.Client.Client(options, new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions())), new HttpRestClientChannelFactory(options, authUtil))) {
         _options = options;
         _authUtil = authUtil;
      }

      /// <summary>
      /// Update MediaItems with the current versions on the master, with their user metadata, categories and
      /// original format. A take of 0 reads all items from skip on.
      /// </summary>
      public int UpdateMediaItems(int skip, int take) {
         MetadataDefinitions = MetadataDefinitionService.Find(new MetadataDefinitionQuery());
         var originalFormat = IvClient.CreateChannel<IMediaFormatService>().OriginalFormat;
         using (new BlockStopWatch(span => Log.Info(string.Format("MediaService.Find#master: {0} ms.", (long) span.TotalMilliseconds)))) {
            MediaItems = MediaService.Find(new MediaItemQuery {
               // content addresses under the REST API, where the SDK user's token is accepted
               MediaUrlBase = new Uri(_options.GetApiUri(), "mediastreamservice/").ToString(),
               Filter = new MediaItemFilter {VersionFilter = VersionFilter.Current, Skip = skip, Take = take},
               Populate = new MediaItemPopulationQuery {
                  MediaVersion = true,
                  MediaFormats = new List<MediaFormatBase> {originalFormat},
                  Metadata = new List<MetadataQuery> {
                     new MetadataQuery {Filter = new MetadataFilter {MetadataDefinitionType = MetadataDefinitionTypes.User, IsNull = false}}
                  },
                  Categories = true
               }
            }).Select(m => {
               m.Metadata = m.Metadata ?? new List<Metadata>();
               m.Categories = m.Categories ?? new List<Category>();
               return new RemoteMediaItem {MediaItem = m, MetadataDefinitions = MetadataDefinitions};
            }).ToList();
         }
         return MediaItems.Count;
      }

      /// <summary>
      /// Opens the original content of a master item, read with the SDK user's token.
      /// </summary>
      public Stream OpenOriginalContent(RemoteMediaItem remoteItem) {
         var url = new Uri(_options.GetUiUri(), remoteItem.MediaItem.MediaConversions[0].Url);
         var request = WebRequest.CreateHttp(url);
         request.Headers.Add(HttpRequestHeader.Authorization, _authUtil.GetAuthToken());
         return request.GetResponse().GetResponseStream();
      }
   }
}
