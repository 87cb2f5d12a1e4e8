/*
 * Returns one media item as a MediaCacheItem: its id, vault, original image, optional thumbnail
 * conversion and the caller's role in its vault. RangedItems pairs a sequence of items with an
 * IvItemRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasaromediaitemstore")]
    public class QuasaRoMediaItemStore : RestControllerBase
    {
        [HttpGet]
        public JsonResult Get(int id, int? formatId)
        {
            // The item is looked up with the SDK client, while the vault role below uses the
            // current user's client.
            Client.Client client = ClientFactory.GetSdkClient();
            // The image format is always requested, so the original conversion can be picked out
            // later.
            var query = new MediaItemQuery {Populate = {MediaFormats = {new ImageFormat()}, StorageInformation=true}};
            query.Filter.Id.Add(id);

            if (formatId.HasValue)
            {
                query.Populate.MediaFormats.Add(new ThumbnailFormat{Id = formatId.Value});
            }

            var mediaService = client.CreateChannel<IMediaService>();
            MediaItem mediaItem = mediaService.Find(query).FirstOrDefault();
            if (mediaItem == null)
            {
                // An unknown id ends in an exception and no JSON result.
                throw new ApplicationException("Cannot find MediaItem with id " + id);
            }

            var userClient = ClientFactory.GetCurrentUserClient();
            var vault = userClient.Load<Vault>(mediaItem.VaultId).Include( v => v.CurrentUserRole ).Single();

            // The original is the conversion with width and height both 0. Single throws if there
            // is no such conversion or more than one.
            var image = mediaItem.MediaConversions.Cast<Image>().Single(f => f.FormatWidth == 0 && f.FormatHeight == 0);

            Media formatMedia = null;
            if (formatId.HasValue)
            {
                // When formatId is given, exactly one conversion must match it, or Single throws.
                formatMedia = mediaItem.MediaConversions.Single(f => f.MediaFormatId == formatId.Value);
            }

            var data = new MediaCacheItem(mediaItem.Id, mediaItem.VaultId, formatMedia, image) {VaultRole = vault.CurrentUserRole};
            return new JsonResult
                       {
                           Data = data,
                           JsonRequestBehavior = JsonRequestBehavior.AllowGet
                       };
        }
    }

    public class RangedItems<T>
    {
        /// <summary>
        /// Parameterless construction starts with an empty sequence rather than null.
        /// </summary>
        protected RangedItems()
        {
            Items = Enumerable.Empty<T>();
        }

        public RangedItems(IEnumerable<T> items, IvItemRange range)
        {
            // When items is null, Items stays null, since only the protected constructor sets the
            // empty sequence.
            if (items != null)
            {
                Items = items;
            }
            Range = range;
        }

        public IEnumerable<T> Items { get; protected set; }
        public IvItemRange Range { get; protected set; }
    }
}
