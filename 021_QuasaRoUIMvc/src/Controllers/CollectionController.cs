/*
 * Handles collections for any signed-in user: the create/rename dialog, saving, deleting, and
 * adding media items to or removing them from a collection. Save sends only a name and id to
 * CollectionService and returns the saved id, item count and localized message as JSON. Delete and
 * the two item actions check their input first and throw ArgumentException instead of calling the
 * service.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize(GlobalRoles.None)]
    public class CollectionController : ControllerBase
    {
        public ActionResult CreateOrEdit(int? collectionId)
        {
            var model = new Models.CollectionModel();
            // For an edit, the existing collection's id and name are copied into the model so the
            // dialog is prefilled.
            if (collectionId != null) //edit
            {
                var collection = CollectionService.GetById((int)collectionId);
                model.SelectedCollectionId = collection.Id;
                model.Name = collection.Name;
            }

            return PartialView(model);
        }

        [HttpPost]
        [ValidateInput(true)]
        [ValidateAntiForgeryToken]
        public ActionResult Save(Models.CollectionModel model)
        {
            // Only Name and Id are sent; SelectedCollectionId from the dialog becomes the Id.
            var collectiontoSave = new Collection
            {
                Name = model.Name,
                Id = model.SelectedCollectionId
            };

            // The id and item count are read from the service's return value, so the JSON reflects
            // the stored collection.
            var savedCollection = CollectionService.Save(collectiontoSave);
            var id = savedCollection.Id;
            var numberOfItems = savedCollection.NumberOfItems;
            var message = global::Resources.CollectionDialog.CollectionCreatedMessage;
            return Json(new { id, message, numberOfItems });
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult Delete(int? collectionId)
        {
            // Positive ids only; anything else throws ArgumentException.
            if (collectionId != null && collectionId > 0)
            {
                CollectionService.Delete((int)collectionId);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.CollectionController_Delete_Delete_collection_failed__invalid_collectionId, "collectionId");
            }
            return NoContent();
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult AddToCollection(int collectionId, int [] mediaItemIds)
        {
            // A null or empty array throws; collectionId itself is not checked here.
            if (mediaItemIds != null && mediaItemIds.Any())
            {
                CollectionService.AddItemsToCollection(collectionId, mediaItemIds);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.CollectionController_AddToCollection_AddToCollection_failed__invalid_mediaItemIds, "mediaItemIds");
            }
            return NoContent();
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult RemoveFromCollection(int collectionId, int[] mediaItemIds)
        {
            // The same rule as AddToCollection: at least one media item id is needed.
            if (mediaItemIds != null && mediaItemIds.Any())
            {
                CollectionService.RemoveItemsFromCollection(collectionId, mediaItemIds);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.CollectionController_RemoveFromCollection_RemoveFromCollection_failed__invalid_mediaItemIds, "mediaItemIds");
            }
            return NoContent();
        }
    }
}
