/*
 * Handles media shares: creating them, showing them publicly, zipping their contents, listing the
 * shares of one media item and deleting them, all through IMediaShareService channels from
 * ClientFactory. Create and Delete work with the current user's client, while Index, DownloadZip
 * and ViewSharesForMediaItem use the SDK client. Share names pass through
 * ReplaceIllegalUrlCharacters both when stored and when used as a zip file name. Index asks the
 * service to populate conversions, custom metadata and publish info, then turns the share into a
 * view model with Open Graph meta tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.Security;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using Resources;
using System.Text.RegularExpressions;
using QuasaRo.Common.Lib.Collections.Generic;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class ShareController : Controller
    {
        [Authorize]
        public ActionResult New(ShareModel model)
        {
            return PartialView(model);
        }

        [Authorize]
        [HttpPost]
        [ValidateInput(true)]
        [ValidateAntiForgeryToken]
        public ActionResult Create(ShareModel model)
        {
            // The title is stripped of characters outside the allowed set before it becomes the
            // share name, and that same name is then inserted into the link HTML.
            var userClient = ClientFactory.GetCurrentUserClient();
            string title = ReplaceIllegalUrlCharacters(model.Title);
            // Each selected media item id becomes a MediaItem holding only its Id.
            var share = new MediaShare
                            {
                                MediaFormatId = model.MediaFormatId,
                                ExpiryDate = model.ExpiryDate,
                                Name = title,
                                Items = model.MediaItemId.Select(i => new MediaItem { Id = i }).ToList()
                            };

            userClient.Store(share);

            // The relative URL uses share.Id as it stands after Store.
            string url = Url.Action("index", "share", new { id = share.Id });

            // The {AbsoluteUrl} token is left as literal text here and is not substituted by this
            // method.
            string aHrefTag = "<a href=\"{AbsoluteUrl}\" target=\"_blank\" title=\"" + share.Name + "\">"
                              + share.Name + "</a>";

            // The anchor markup is passed as the format argument of the ShareCreatedMessage
            // resource string.
            string shareCreatedMessage = string.Format(ShareDialog.ShareCreatedMessage, aHrefTag);
            Index(share.Id);
            return Json(new {Url = url, Message = shareCreatedMessage });
        }

        public ActionResult Index(string id)
        {
            var sdk = ClientFactory.GetSdkClient();
            var shareService = sdk.CreateChannel<Common.Services.IMediaShareService>();

            // Three formats are requested, in this order: a web format 300 wide, a thumbnail 300
            // wide and a thumbnail 1200 wide.
            var originalFormat = new WebMediaFormat();
            originalFormat.Effects.Add(new ResizeEffect { Width = 300 });
            WebMediaFormat imageFormat = originalFormat;

            var miniThumbnailFormat = new ThumbnailFormat();
            miniThumbnailFormat.Effects.Add(new ResizeEffect { Width = 300 });
            ThumbnailFormat thumbnailFormat = miniThumbnailFormat;

            var previewThumbnailFormat = new ThumbnailFormat();
            previewThumbnailFormat.Effects.Add(new ResizeEffect { Width = 1200 });

            ThumbnailFormat zoomableFormat = previewThumbnailFormat;

            var light = new MediaItemQuery
            {
                Populate = { MediaFormats = new List<MediaFormatBase> { imageFormat, thumbnailFormat, zoomableFormat } }
            };
            // The publish info carries the share's URL, the current user name and the share id as
            // group id.
            light.Populate.PublishInfo = new PublishInfo("QuasaRo_MediaShare",
                                                         new PublishDetailsData
                                                         {
                                                             Url = Url.Action("Index",
                                                                              new {id}),
                                                             User = IvSecurity.CurrentUser.Username,
                                                             GroupId = id,
                                                         });

            // Only metadata whose definition type is Custom is populated.
            light.Populate.Metadata.Add(
                new MetadataQuery
                {
                    Filter =
                        {
                            MetadataDefinitionType = MetadataDefinitionTypes.Custom
                        }
                });

            light.Populate.DisableHtml = true;

            MediaItemQuery liteQuery = light;
            MediaShare share = shareService.Get(id, liteQuery);


            // A missing share and a share with no items both produce a 404; the null-conditional
            // covers the missing share.
            if (share?.Items == null || share.Items.Count == 0)
            {
                return this.HttpNotFound();
            }


            // Title, URL and type tags are fixed here, and the loop below adds og:image tags.
            ViewShareModel viewShareModel =
                new ViewShareModel(share)
                    {
                        MetaList =
                            new List<Meta>
                                {
                                    new Meta("og:title", share.Name),
                                    new Meta("og:url", Url.Action("index", new { id })),
                                    new Meta("og:type", "image")
                                }
                    };
            foreach (MediaItem mediaItem in share.Items)
            {
                // Only items with at least three conversions get an og:image tag, and the tag uses
                // the third entry. Items with fewer conversions are skipped silently.
                if (mediaItem.MediaConversions != null && mediaItem.MediaConversions.Count >= 3)
                {
                    var meta = new Meta("og:image", mediaItem.MediaConversions[2].Url);
                    viewShareModel.MetaList.Add(meta);
                }
            }

            return this.View(viewShareModel);
        }

        public ActionResult DownloadZip(string id)
        {
            var sdk = ClientFactory.GetSdkClient();
            var channel = sdk.CreateChannel<Common.Services.IMediaShareService>();
            // An empty query is enough here, since only item ids and the share's own fields are
            // used.
            var lightQuery = new MediaItemQuery();
            MediaShare share = channel.Get(id, lightQuery);
            if (share == null)
            {
                return HttpNotFound("The share does not exist.");
            }

            List<int> mediaItemIds = share.Items.Select(m => m.Id).ToList();
            // A share that exists but has no items gives its own 404 message.
            if (mediaItemIds.Count == 0)
            {
                return HttpNotFound("The items in the share have been deleted.");
            }

            var filePath = sdk.CreateChannel<Common.Services.IMediaContentService>()
                                                           .CreateZipArchive(mediaItemIds, share.MediaFormatId);
            // A name that sanitizes to empty falls back to the share id; for example, "###"
            // becomes "" and id "abc" then yields "abc.zip".
            string fileName = ReplaceIllegalUrlCharacters(share.Name);
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = id;
            }

            fileName = fileName + ".zip";
            // The archive file path travels as the route id and the file name as the name value of
            // the ZipArchiveHandler route.
            return Redirect(Url.HttpRouteUrl("ZipArchiveHandler", new { id = filePath, name = fileName }));
        }

        [HttpPost]
        [Authorize]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult ViewSharesForMediaItem(int mediaItemId, int sortField, int sortDirection, int filterOption, string searchString)
        {
            // The integers are cast straight to enums; a sortField value matching no case below
            // leaves the shares in filtered order, unsorted.
            var sort = (SortFieldOption)sortField;
            var sortDir = (SortDirectionOption)sortDirection;
            var filter = (FilterOption)filterOption;

            var sdk = ClientFactory.GetSdkClient();

            IEnumerable<MediaShare> shares =
                sdk.CreateChannel<Common.Services.IMediaShareService>().FindShareByMediaItemId(mediaItemId);
            // The "My" filter compares CreatedBy with the AUTH_USER server variable, lower-casing
            // both sides.
            IEnumerable<MediaShare> shareViewScope = filter == FilterOption.My
                                                         ? shares.Where(
                                                             s =>
                                                             s.CreatedBy.ToLower()
                                                             ==
                                                             Request.ServerVariables["AUTH_USER"].ToLower())
                                                         : shares;
            // Search is a lower-cased substring match on Name; a null or empty search string keeps
            // all shares.
            shareViewScope = !string.IsNullOrEmpty(searchString) ? shareViewScope.Where(s=>s.Name.ToLower().Contains(searchString.ToLower())) : shareViewScope;
            IEnumerable<MediaShare> sortedShareViewScope = shareViewScope;


            switch (sort)
            {
                case SortFieldOption.Date:
                    sortedShareViewScope = sortDir == SortDirectionOption.Ascending
                                               ? sortedShareViewScope.OrderBy(s => s.Created)
                                               : sortedShareViewScope.OrderByDescending(s => s.Created);
                    break;
                case SortFieldOption.Author:
                    sortedShareViewScope = sortDir == SortDirectionOption.Ascending
                                               ? sortedShareViewScope.OrderBy(s => s.CreatedBy)
                                               : sortedShareViewScope.OrderByDescending(s => s.CreatedBy);
                    break;
                case SortFieldOption.ItemCount:
                    sortedShareViewScope = sortDir == SortDirectionOption.Ascending
                                               ? sortedShareViewScope.OrderBy(s => s.Items.Count)
                                               : sortedShareViewScope.OrderByDescending(s => s.Items.Count);
                    break;
                case SortFieldOption.Name:
                    sortedShareViewScope = sortDir == SortDirectionOption.Ascending
                                               ? sortedShareViewScope.OrderBy(s => s.Name)
                                               : sortedShareViewScope.OrderByDescending(s => s.Name);
                    break;
                case SortFieldOption.ExpiryDate:
                    // A null expiry date sorts as DateTime.MinValue, so shares without one come
                    // first ascending and last descending.
                    sortedShareViewScope = sortDir == SortDirectionOption.Ascending
                                               ? sortedShareViewScope.OrderBy(s => s.ExpiryDate ?? DateTime.MinValue)
                                               : sortedShareViewScope.OrderByDescending(s => s.ExpiryDate ?? DateTime.MinValue);
                    break;
            }

            // The selected item is loaded with an 80 by 80 thumbnail format, and FirstOrDefault
            // gives null if nothing loads.
            Media selectedMedia =
                sdk.Load<Media>(mediaItemId).UseFormat(new ThumbnailFormat {Height = 80, Width = 80}).FirstOrDefault();
            // Once a filter, search or sort applies, Shares holds an unevaluated LINQ chain, which
            // runs when the view enumerates it.
            var model = new ViewSharesModel
            {
                SelectedMedia = selectedMedia,
                Shares = sortedShareViewScope,
                ViewScope = filter,
                SortField = sort,
                SortDirection = sortDir,
                SearchString = searchString
            };
            return PartialView(model);
        }

        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string selectedShareIds)
        {
            // The posted value is a comma-separated list of share ids.
            var idsToDelete = selectedShareIds.Split(new[] {','});
            if (!idsToDelete.Any()) { return Json(new {ReturnCode = 1, Message = "No ids was given!"}); }

            var client = ClientFactory.GetCurrentUserClient();
            var shareService = client.CreateChannel<Common.Services.IMediaShareService>();

            // Ids of items from every deleted share are gathered here, to report which items lost
            // a share.
            var itemsInDeletedShares = new UniqueList<int>();
            foreach (var share in shareService.GetShares( idsToDelete))
            {
                // Item ids are read before the share is deleted.
                foreach (var mediaItem in share.Items)
                    itemsInDeletedShares.Add( mediaItem.Id );
                shareService.Delete(share.Id);
            }

            var mediaItems = client.Query<MediaItem>(); 
            // The first filter runs on the client query and ToList materializes it; the second
            // filter then runs in memory and keeps only items with no DeletedDate.
            var idsToUpate = mediaItems.Where(m => itemsInDeletedShares.Contains( m.Id )).ToList()
                                            .Where(m => m.DeletedDate == null).Select(m => m.Id).ToList();
            // ReturnCode 0 means success, and Ids lists the affected items that are not deleted.
            return Json(new {ReturnCode = 0, Ids = idsToUpate});
        }

        /// <summary>
        /// Removes every character except word characters, digits, comma, hyphen, dot, underscore,
        /// tilde, square brackets, @, !, $, parentheses, semicolon and space; for example,
        /// "My/Share?" becomes "MyShare". Null and empty input is returned unchanged.
        /// </summary>
        private static string ReplaceIllegalUrlCharacters(string name)
        {
            return string.IsNullOrEmpty(name)
                       ? name
                       : Regex.Replace(name, @"[^\w\d,\-\._\~\[\]@!\$\(\); ]", "");
        }
    }
}
