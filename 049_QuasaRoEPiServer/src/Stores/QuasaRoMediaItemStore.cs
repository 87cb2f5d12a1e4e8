/*
 * REST store that looks up one media item by id with the SDK client. It asks for the original
 * format, storage details and, when formatId is given, that thumbnail format. It then loads the
 * item's vault through the current user's client to get that user's role, and returns the
 * conversions and role as a MediaCacheItem in JSON.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using EPiServer.UI.Admin.Subscription;
using QuasaRo.Client;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasaromediaitemstore")]
    public class QuasaRoMediaItemStore : RestControllerBase
    {
        [HttpGet]
        public JsonResult Get(int id, int? formatId)
        {
            var client = ClientFactory.GetSdkClient();
            var query = new MediaItemQuery
            {
                Filter =
                {
                    Id = {id}
                },
                Populate =
                {
                    MediaFormats =
                    {
                        new OriginalFormat(),
                    },
                    StorageInformation = true
                }
            };

            if (formatId.HasValue)
            {
                query.Populate.MediaFormats.Add(new ThumbnailFormat { Id = formatId.Value } );
            }

            var service = client.CreateChannel<QuasaRo.Common.Services.IMediaService>();
            var item = service.Find(query).FirstOrDefault();

            // An unknown id surfaces as an ApplicationException rather than an empty result.
            if (item == null)
            {
                throw new ApplicationException("Cannot find MediaItem with id " + id);
            }

            var currentUserClient = ClientFactory.GetCurrentUserClient();

            var vault = currentUserClient
                .Load<Vault>(item.VaultId)
                .Include(x => x.CurrentUserRole)
                .Single();

            // Single throws unless exactly one conversion is named Original. Likewise, the
            // thumbnail lookup needs exactly one conversion with the given formatId.
            var original = item.MediaConversions.Single(f => f.MediaFormatName == "Original");
            Media thumb = null;

            if (formatId.HasValue)
            {
                thumb = item.MediaConversions.Single(f => f.MediaFormatId == formatId.Value);
            }

            // thumb stays null when no formatId was passed.
            var cacheItem = new MediaCacheItem(item.Id, item.VaultId, thumb, original)
            {
                VaultRole = vault.CurrentUserRole
            };

            return new JsonResult
                {
                    Data = cacheItem,
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
        }
    }
}
