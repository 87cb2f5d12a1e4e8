/*
 * Lists where and how a media item has been published, and returns small thumbnails for media
 * versions, behind the MvcAuthorize filter. ListPublishes loads one media item with its publish
 * records and flattens them into one row per publish detail, merging duplicates. It then filters
 * the rows by search text, sorts them by the chosen column with the newest date breaking ties, and
 * renders a partial view. GetMediaVersionThumbnail returns the first conversion of the item
 * matching a version id as JSON. Both POST actions also carry the anti-forgery validation
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class PublishController : ControllerBase
    {
        /// <summary>
        /// This controller has no page of its own and sends visitors to the library index.
        /// </summary>
        public ActionResult Index()
        {
            return RedirectToAction(nameof(LibraryController.Index), ControllerName<LibraryController>.Value());
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult ListPublishes(int mediaItemId, int sortField, int sortDirection, string searchString)
        {
            // The integers are cast to enums without range checks; an undefined sort field reaches
            // the default case and sorts by publishing source.
            var parsedPublishSortFieldOption = (PublishesModel.PublishSortFieldOption)sortField;
            var parsedMediaSortDirection = (SortDirectionOption)sortDirection;
            // Queries the single item by id and asks for a 200-pixel-wide thumbnail, the original
            // format, version data, and the publish information with its details.
            var mq = new MediaItemQuery();
            mq.Filter.Id.Add(mediaItemId);
            mq.Populate.MediaFormats.Add(new ThumbnailFormat
            {
                Effects = { new Common.Data.Effects.ResizeEffect { Width = 200 } }
            });
            mq.Populate.MediaFormats.Add(new OriginalFormat());
            mq.Populate.MediaVersion = true;
            mq.Populate.PublishInformation = true;
            mq.Populate.PublishDetails = true;
            var selectedMedia = MediaService.Find(mq);
            if (selectedMedia.Count > 0 && selectedMedia[0] != null)
            {
                // Publish entries without Media are dropped, the rest are flattened below, and
                // rows that match in every field except the URL are then merged into one.
                var publisModel = new PublishesModel
                {
                    SortField = parsedPublishSortFieldOption,
                    SortDirection = parsedMediaSortDirection,
                    SelectedMedia = selectedMedia[0],
                    PublishDetailsInfo = selectedMedia[0].PublishInformation
                        .Where(pi => pi.Media != null)
                        .SelectMany(p =>
                        {
                            // An entry with details yields one row per detail; an entry without
                            // details yields a single row with no detail.
                            if (p.PublishDetails != null && p.PublishDetails.Count > 0)
                            {
                                // For renderers that embed media, the Media URL is replaced by the
                                // embed URL, and its content type is taken from the item's second
                                // media conversion.
                                if (MediaRenderer.GetRenderer(p.Media.RendererId) is IEmbeddedMediaRenderer)
                                {
                                    var renderContext = new RenderContext(p.Media);
                                    p.Media.Url = renderContext.CreateEmbedUrl();
                                    p.Media.ContentType = selectedMedia[0].MediaConversions[1].ContentType;
                                }
                                return p.PublishDetails.Select(d => new PublishDetailsViewModel(p, d)).ToList();
                            }
                            return new List<PublishDetailsViewModel> { new PublishDetailsViewModel(p, null) };
                        })
                        .Distinct(PublishDetailsViewModel.AllFieldsExceptUrlComparer)
                        .ToList()
                };

                // The search is a case-insensitive substring match on source identifier, text,
                // user or URL; a blank search keeps all rows.
                if (!String.IsNullOrWhiteSpace(searchString))
                {
                    searchString = searchString.ToLower();
                    publisModel.PublishDetailsInfo = publisModel.PublishDetailsInfo.Where(pi =>
                        pi.PublishingSourceIdentifier.ToLower().Contains(searchString)
                        || (pi.Text != null && pi.Text.ToLower().Contains(searchString))
                        || (pi.User != null && pi.User.ToLower().Contains(searchString))
                        || (pi.Url != null && pi.Url.ToUrl().ToLower().Contains(searchString))
                    ).ToList();
                }

                Func<PublishDetailsViewModel, object> sortKeySelector;
                switch (parsedPublishSortFieldOption)
                {
                    case PublishesModel.PublishSortFieldOption.Date:
                        sortKeySelector = pi => pi.Date;
                        break;
                    case PublishesModel.PublishSortFieldOption.TextAndLink:
                        sortKeySelector = pi => pi.Text;
                        break;
                    case PublishesModel.PublishSortFieldOption.Format:
                        sortKeySelector = pi => pi.AssetFormat;
                        break;
                    case PublishesModel.PublishSortFieldOption.User:
                        sortKeySelector = pi => pi.User;
                        break;
                    case PublishesModel.PublishSortFieldOption.Size:
                        // Sorts by pixel area and counts a missing dimension as 1, so 800 wide
                        // with no height sorts as 800, and 200 by 100 sorts as 20000.
                        sortKeySelector = pi => ((pi.AssetWidth ?? 1) * (pi.AssetHeight ?? 1));
                        break;
                    default:
                        sortKeySelector = pi => pi.PublishingSourceIdentifier;
                        break;
                }
                // In both directions, rows with equal sort keys are ordered newest date first.
                publisModel.PublishDetailsInfo = (parsedMediaSortDirection == SortDirectionOption.Ascending
                    ? publisModel.PublishDetailsInfo.OrderBy(sortKeySelector).ThenByDescending(pdi => pdi.Date)
                    : publisModel.PublishDetailsInfo.OrderByDescending(sortKeySelector).ThenByDescending(pdi => pdi.Date)).ToList();

                return PartialView(publisModel);
            }

            // When no matching item is found, the action returns null, which MVC sends as an empty
            // response.
            return null;
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult GetMediaVersionThumbnail(int versionId)
        {
            var mq = new MediaItemQuery();
            mq.Filter.VersionId.Add(versionId);
            mq.Populate.MediaFormats.Add(new ThumbnailFormat
            {
                Effects = { new Common.Data.Effects.ResizeEffect { Width = 200 } }
            });
            mq.Populate.MediaVersion = true;
            // SingleOrDefault returns null when no item has this version and throws if more than
            // one does.
            MediaItem mediaItem = MediaService.Find(mq).SingleOrDefault();
            if (mediaItem == null)
                return Json(null);

            // Returns only the first media conversion of the item as JSON.
            return Json(mediaItem.MediaConversions[0]);
        }
    }
}
