/*
 * Provides the MVC actions that list, create, show and delete Vidispine storages, and that compare
 * Vidispine items with media content references. Every call goes through the Api helper from
 * VidispineController, which is chosen by the mediaStorageTypeId route value. Create can check an
 * Azure blob container before it posts a storage spec. CalculateUsageReport pages through the
 * items on the configured storage, loads the references from the repository, and links the two
 * sets by Vidispine id. The report drives UsageReport and the GET removal page, whose posted id
 * list the POST action deletes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Data;
using Newtonsoft.Json;

namespace QuasaRo.UI.Mvc.Areas.Vidispine.Controllers
{
    public class StorageController : QuasaRo.UI.Mvc.Areas.Vidispine.Controllers.VidispineController
    {
        public StorageController()
        {
        }

        public ActionResult Index()
        {
            // Reads the "storage" resource as a list document and shows it unchanged.
            var data = Api.Get<StorageListDocument>("storage");
            var viewModel = new StorageIndexViewModel { Storages = data };

            return View(viewModel);
        }

        public ActionResult Create()
        {
            return View();
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(CreateStorageViewModel model)
        {
            // Starts as the URI that was entered and is replaced only when the Azure container
            // check succeeds, so a plain local path is posted as typed.
            string localUri = model.LocalUri;

            if (ModelState.IsValid)
            {
                // For azure blob storage we need to validate that the container exists.
                if (!String.IsNullOrEmpty(model.StorageAccessKey) || !String.IsNullOrEmpty(model.StorageAccountName))
                {
                    // Filling in either Azure field turns on the Azure branch, and from then on
                    // both fields are required.
                    if (String.IsNullOrEmpty(model.StorageAccountName))
                    {
                        ModelState.AddModelError("StorageAccountName", "You need to enter the azure storage account name");
                    }
                    if (String.IsNullOrEmpty(model.StorageAccessKey))
                    {
                        ModelState.AddModelError("StorageAccessKey", "You need to enter the azure storage access key");
                    }
                    // Rechecked so Azure is contacted only when attribute validation and both
                    // credential checks have passed.
                    if (ModelState.IsValid)
                    {
                        try
                        {
                            // The container is the text before the first "/", and the rest,
                            // leading slash included, is the relative path: "media/clips/" gives
                            // "media" and "/clips/". The regex on LocalUri has passed by now, so
                            // at least one "/" is present.
                            string containerName = model.LocalUri.Substring(0, model.LocalUri.IndexOf("/", StringComparison.CurrentCulture));
                            var containerRelativePath = model.LocalUri.Substring(containerName.Length);

                            // The second argument makes the account use HTTPS endpoints.
                            var storageAccount = new Microsoft.WindowsAzure.Storage.CloudStorageAccount(new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(model.StorageAccountName, model.StorageAccessKey), true);
                            var blobClient = storageAccount.CreateCloudBlobClient();

                            // Check that a container name exists.
                            var container = blobClient.ListContainers().Where(c => String.Equals(c.Name, containerName, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
                            // Names are compared ignoring case, and SingleOrDefault throws when
                            // more than one container matches, which lands in the catch below.
                            if (container == null)
                            {
                                ModelState.AddModelError("LocalUri", "No container exists with the name " + containerName);
                            }
                            else
                            {
                                // Built from the container name as Azure returns it, not as the
                                // user typed it.
                                localUri = ApiHelperExtensions.FormatAzureStorageUri(model.StorageAccessKey, model.StorageAccountName, container.Name, containerRelativePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while splitting the URI, building credentials or listing
                            // containers is shown against the account name field.
                            ModelState.AddModelError("StorageAccountName", "Error connecting to Azure blob storage. " + ex.Message);
                        }
                    }
                }
            }

            // Covers both attribute errors and errors added by the Azure check.
            if (!this.ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                // Despite its name, the variable holds JSON text. The storage is always typed
                // LOCAL, with one read/write/browse method on localUri.
                string xml = JsonConvert.SerializeObject(new StorageSpecDocument
                    {
                        Type = "LOCAL",
                        Capacity = model.Capacity,
                        Method = new List<MethodSpec>
                {
                    new MethodSpec
                        {
                            Uri = localUri,
                            Read = true,
                            Write = true,
                            Browse = true
                        }
                },
                        LowWatermark = (long)(.4 * model.Capacity),
                        HighWatermark = (long)(.9 * model.Capacity),
                        ShowImportables = true
                    }
                    );

                // The returned document is not used; any exception from the post is reported by
                // the catch below and the form is shown again.
                Api.Post<StorageDocument>("storage", null, xml);

                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(string.Empty, "Failed to create storage. Make sure that the folder exists on the server.\n" + ex.Message);
                return View(model);
            }
        }

        /// <summary>
        /// The id is appended to the resource path as given.
        /// </summary>
        public ActionResult Show(string id)
        {
            var viewModel = new ViewStorageViewModel
                {
                    Storage = Api.Get<StorageDocument>("storage/" + id)
                };
            return View(viewModel);
        }

        public ActionResult Delete(string id)
        {
            // The GET only renders a confirmation form for the id; nothing is deleted here.
            var viewModel = new DeleteStorageViewModel
                {
                    Id = id
                };
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(DeleteStorageViewModel model)
        {
            // Any submit value other than "Delete" counts as a cancel and returns to the storage
            // page.
            if (this.Request.Form["Action"] != "Delete")
            {
                return RedirectToAction("Show", new { id = model.Id });
            }

            if (this.ModelState.IsValid)
            {
                // Sends safe=true as a query value with the delete request.
                Api.Delete("storage/" + model.Id, new NameValueCollection { { "safe", "true" } });
                return RedirectToAction("Index");
            }

            return View(model);
        }

        /// <summary>
        /// Compares the reference in QuasaRo and Vidispine.
        /// </summary>
        public async Task<ActionResult> UsageReport()
        {
            var model = await CalculateUsageReport();
            return View(model);
        }


        /// <summary>
        /// Picks the items that no media content reference uses and whose only storage is the
        /// configured one, which is the same test as CanSafelyBeDeleted, and shows them for
        /// confirmation.
        /// </summary>
        public async Task<ActionResult> RemoveNotUsedVidispineItemsOnlyLocatedInStorage()
        {
            var usageReport = await CalculateUsageReport();

            var vidispineIdsToDelete = usageReport.VidispineItems.Where(v => v.Used == UsedStatus.NotUsed && v.Storages.Count == 1 && v.Storages[0] == usageReport.VidispineStorageId).Select(v => v.Item.Id);

            var model = new RemoveNotUsedVidispineItemsOnlyLocatedInStorageModel
                {
                    UsageReport = usageReport,
                    ItemsToDelete = vidispineIdsToDelete.ToList()
                };
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveNotUsedVidispineItemsOnlyLocatedInStorage(RemoveNotUsedVidispineItemsOnlyLocatedInStorageModel model)
        {
            // Deletes exactly the ids posted back by the confirmation form, in order, without
            // recomputing the report.
            foreach (var vidispineId in model.ItemsToDelete)
            {
                Api.DeleteItem(vidispineId);
            }

            return RedirectToAction("UsageReport");
        }

        /// <summary>
        /// Search results are gathered first and the references second; the id lookups built from
        /// each side set MapStatus on references and Used on items.
        /// </summary>
        private async Task<UsageReportModel> CalculateUsageReport()
        {
            // Restricts the search to items whose "__storage" field holds the configured storage
            // id.
            var itemSearchDocument = new ItemSearchDocument
            {
                Filter = new[]
                {
                    new SearchFilterType
                    {
                        Field = new[]
                        {
                            new SearchFieldType
                            {
                                Name = "__storage",
                                Target = "item",
                                Value = new[]
                                    {
                                        new ItemSearchValueType
                                        {
                                            Value = Api.Config.StorageId
                                        }
                                    }
                            }
                        }
                    }
                }
            };

            List<Item> vidispineItems = new List<Item>();
            UsageReportModel model = new UsageReportModel
                {
                    MediaStorageTypeId = this.MediaStorageTypeId,
                    VidispineStorageId = Api.Config.StorageId,
                };

            // pageNumber works as an item offset and grows by pageSize: with 250 hits the requests
            // start at 0, 100 and 200, then 300 ends the loop. An empty page also ends it.
            int pageNumber = 0;
            const int pageSize = 100;
            ItemListDocument itemListDocument;
            do
            {
                itemListDocument = Api.SearchItems(itemSearchDocument, pageNumber, pageSize, true);
                if (itemListDocument.Item.Count == 0)
                {
                    break;
                }
                vidispineItems.AddRange(itemListDocument.Item);

                // skip items to next set.
                pageNumber += pageSize;
            } while (pageNumber < itemListDocument.Hits);

            // Ids must be unique across all pages, or ToDictionary throws.
            Dictionary<string, Item> vidispineDict = vidispineItems.ToDictionary(v => v.Id, v => v);

            // Loads every media content reference stored under the current media storage type.
            var list = await IVObjectFactory.GetInstance<IMediaContentRepository>().GetMediaContentReferencesInStoreAsync(this.MediaStorageTypeId);

            // Groups references by Vidispine id, because several references can point at one item.
            Dictionary<string, IList<DbMediaContentReference>> vidispineMediaContentDict = new Dictionary<string, IList<DbMediaContentReference>>();

            model.QuasaRoItems = new List<QuasaRoItem>();

            foreach (DbMediaContentReference mediaContentReference in list)
            {
                var quasaRoItem = new QuasaRoItem
                    {
                        Item = mediaContentReference,
                        MapStatus = MapStatus.NotMapped
                    };
                model.QuasaRoItems.Add(quasaRoItem);
                // When parsing yields null or an empty Id, the reference stays NotMapped and its
                // VidispineId stays null.
                StorageData storageData = StorageData.Parse(mediaContentReference.MediaStorageValue);

                if (!string.IsNullOrEmpty(storageData?.Id))
                {
                    var vidispineId = storageData.Id;

                    IList<DbMediaContentReference> mediaContentReferences;
                    if (vidispineMediaContentDict.ContainsKey(vidispineId))
                    {
                        mediaContentReferences = vidispineMediaContentDict[vidispineId];
                    }
                    else
                    {
                        mediaContentReferences = new List<DbMediaContentReference>();
                        vidispineMediaContentDict.Add(vidispineId, mediaContentReferences);
                    }
                    mediaContentReferences.Add(mediaContentReference);
                    quasaRoItem.VidispineId = vidispineId;
                    // Mapped only when the id is among the items that the storage search returned.
                    quasaRoItem.MapStatus = vidispineDict.ContainsKey(vidispineId) ? MapStatus.Mapped : MapStatus.NotMapped;
                }
            }

            model.VidispineItems = new List<VidispineItem>();
            foreach (var vidispineItem in vidispineItems)
            {
                // Collects the distinct "__storage" values from every time span of the item's
                // metadata.
                var storages = vidispineItem.MetaData.TimeSpan.SelectMany(t => t.Field.Where(f => f.Name == "__storage").SelectMany(f => f.Value.Select(v => v.StringValue))).Distinct().ToList();
                var vi = new VidispineItem()
                    {
                        Item = vidispineItem,
                        Storages = storages
                    };
                if (vidispineMediaContentDict.ContainsKey(vidispineItem.Id))
                {
                    // Referenced items count as used in the current context only when their sole
                    // storage is the configured one; a storage list such as ["A","B"] gives
                    // UsedInOtherContext. Unreferenced items keep NotUsed.
                    vi.Used = storages.Count == 1 && Equals(storages[0], model.VidispineStorageId) ? UsedStatus.UsedInCurrentContext : UsedStatus.UsedInOtherContext;
                }

                // Deletable means unreferenced and stored only on the configured storage, so
                // copies elsewhere are never counted.
                vi.CanSafelyBeDeleted = vi.Used == UsedStatus.NotUsed && vi.Storages.Count == 1 && vi.Storages[0] == model.VidispineStorageId;
                model.VidispineItems.Add(vi);
            }
            return model;
        }
    }

    /// <summary>
    /// Carries the report and the ids to delete from the GET removal page to its POST.
    /// </summary>
    public class RemoveNotUsedVidispineItemsOnlyLocatedInStorageModel
    {
        public UsageReportModel UsageReport { get; set; }
        public List<string> ItemsToDelete { get; set; }
    }

    public class UsageReportModel
    {
        public string VidispineStorageId { get; set; }
        public int MediaStorageTypeId { get; set; }
        public List<QuasaRoItem> QuasaRoItems { get; set; }
        public List<VidispineItem> VidispineItems { get; set; }
    }

    /// <summary>
    /// One searched item, with its distinct storage ids and how media content references use it.
    /// </summary>
    public class VidispineItem
    {
        public Item Item { get; set; }
        public IList<string> Storages { get; set; }
        public UsedStatus Used { get; set; } = UsedStatus.NotUsed;
        public bool CanSafelyBeDeleted { get; set; }
    }

    /// <summary>
    /// One media content reference, with the Vidispine id parsed from its storage value and whether
    /// the search found that id.
    /// </summary>
    public class QuasaRoItem
    {
        public DbMediaContentReference Item { get; set; }
        public string VidispineId { get; set; }
        public MapStatus MapStatus { get; set; } = MapStatus.NotMapped;
    }


    public class DeleteStorageViewModel
    {
        public string Id { get; set; }
    }

    public class ViewStorageViewModel
    {
        public StorageDocument Storage { get; set; }
    }

    /// <summary>
    /// An Azure container is checked only when the access key or the account name is filled in.
    /// </summary>
    public class CreateStorageViewModel
    {
        /// <summary>
        /// LocalUri must end with "/", which guarantees the "/" that the container split in Create
        /// looks for.
        /// </summary>
        [RegularExpression(@".*/$", ErrorMessage = "{0} must end with a /")]
        [Required]
        public string LocalUri { get; set; }

        [Required(AllowEmptyStrings = false)]
        public long Capacity { get; set; }

        public string StorageAccessKey { get; set; }

        public string StorageAccountName { get; set; }
    }

    public class StorageIndexViewModel
    {
        public StorageListDocument Storages { get; set; }
    }
}
