/*
 * MVC actions for listing and changing the versions of one media item. ManageVersions queries
 * every version with a 200-pixel-wide thumbnail, version, publish and access data, then sorts the
 * list in memory by the chosen field and direction before rendering a partial view. The other POST
 * actions open the add-version dialog, fetch one version's thumbnail, delete a version, or save a
 * comment and mark a version current. The last three return JSON null when they have nothing to
 * send.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;


namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class VersionController : ControllerBase
    {
        public ActionResult Index()
        {
            // A plain GET has no page of its own and goes to the library index.
            return RedirectToAction("Index", "Library");
        }
        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult ManageVersions(int mediaItemId, int sortField, int sortDirection)
        {
            // The integers are cast straight to the enums; a sort field with no matching case
            // below leaves the versions in the order MediaService returned them.
            var versionSortField = (ManageVersionsModel.VersionSortFieldOption)sortField;
            var sortDirectionOption = (SortDirectionOption)sortDirection;

            var model = new ManageVersionsModel
            {
                MediaItemId = mediaItemId,
                SortField = versionSortField,
                SortDirection = sortDirectionOption
            };
            var query = new MediaItemQuery();
            query.Filter.Id.Add(mediaItemId);
            query.Filter.VersionFilter = VersionFilter.All;
            query.Populate.MediaFormats.Add(new ThumbnailFormat { Effects = { new ResizeEffect { Width = 200 } } });
            query.Populate.MediaVersion = true;
            query.Populate.PublishInformation = true;
            query.Populate.Access = true;

            // ToList materialises the query once, so each sort below works on an in-memory list.
            model.Versions = MediaService.Find(query).ToList();

            switch (versionSortField)
            {
                case ManageVersionsModel.VersionSortFieldOption.Author:
                    model.Versions = sortDirectionOption == SortDirectionOption.Ascending
                        ? model.Versions.OrderBy(v => v.AddedBy)
                        : model.Versions.OrderByDescending(v => v.AddedBy);
                    break;
                case ManageVersionsModel.VersionSortFieldOption.Date:
                    model.Versions = sortDirectionOption == SortDirectionOption.Ascending
                        ? model.Versions.OrderBy(v => v.DateAdded)
                        : model.Versions.OrderByDescending(v => v.DateAdded);
                    break;
                case ManageVersionsModel.VersionSortFieldOption.FileName:
                    model.Versions = sortDirectionOption == SortDirectionOption.Ascending
                        ? model.Versions.OrderBy(v => v.Name)
                        : model.Versions.OrderByDescending(v => v.Name);
                    break;
                case ManageVersionsModel.VersionSortFieldOption.Comment:
                    // Sorting by comment reads MediaVersion, which the query populates above.
                    model.Versions = sortDirectionOption == SortDirectionOption.Ascending
                        ? model.Versions.OrderBy(v => v.MediaVersion.Comment)
                        : model.Versions.OrderByDescending(v => v.MediaVersion.Comment);
                    break;
            }

            return PartialView(model);
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult AddVersionDialog(int mediaItemId)
        {
            var model = new AddVersionDialogModel
            {
                MediaItemId = mediaItemId,
                Thumbnail = Client.Load<Thumbnail>(mediaItemId).Resize(200).Single()
            };            
            return PartialView(model);
        }
        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult GetMediaVersionThumbnail(int versionId)
        {
            var query = new MediaItemQuery();
            query.Filter.VersionId.Add(versionId);
            query.Populate.MediaFormats.Add(new ThumbnailFormat { Effects = { new ResizeEffect { Width = 200 } } });
            query.Populate.MediaVersion = true;

            // Null when no item has this version id, sent back as JSON null.
            var version = MediaService.Find(query).SingleOrDefault();

            if (version == null)
            {
                return Json(null);
            }
            // Only the first conversion is returned.
            return Json(version.MediaConversions[0]);
        }
        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult DeleteVersion(int versionId)
        {
            MediaVersionService.Delete(versionId);
            return Json(null);
        }
        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult Save(int versionId, string comment, bool setCurrent)
        {
            // A null comment leaves the stored one untouched, while an empty string is still
            // saved; making the version current is independent of the comment.
            if (comment != null)
            {
                MediaVersionService.SaveComment(versionId, comment);
            }
            if (setCurrent)
            {
                MediaVersionService.SetCurrent(versionId);
            }
            return Json(null);
        }
    }
}
