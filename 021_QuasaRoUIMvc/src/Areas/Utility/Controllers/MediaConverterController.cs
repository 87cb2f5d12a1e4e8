/*
 * Admin MVC controller for media converter types. It lists the registered types by priority next
 * to the active converters, saves priority edits, registers a new type from a type name, deletes
 * types, and marks content for regeneration. Repository and service dependencies are resolved from
 * IVObjectFactory on first use. Each add, priority change or delete is followed by a CacheEventHub
 * notification carrying the type id. Regeneration by converter uses the static ConverterMappings
 * table, whose keys have the same type-name form that Add stores in DbMediaConverterType.Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Common;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.Common.Lib.Reflection;


namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class MediaConverterController : UtilityController {
        
        /// <summary>
        /// Resolved only when MediaConversionService is first read, so actions that never
        /// regenerate content never create the service.
        /// </summary>
        private readonly Lazy<IMediaConversionService> _mediaConversionService = new Lazy<IMediaConversionService>(IVObjectFactory.GetInstance<IMediaConversionService>);

        private IMediaConversionRepository _mediaConversionRepository;

        /// <summary>
        /// Keys are AssemblyUnqualifiedName() strings, matched against DbMediaConverterType.Type in
        /// the regenerate action. A converter missing from this table cannot be regenerated by
        /// converter. Each value filters either by original content types or by original storage
        /// type, depending on which constructor built it.
        /// </summary>
        private static readonly Dictionary<string, RegenerateConverterSettings> ConverterMappings = new Dictionary<string, RegenerateConverterSettings> {
            
            {typeof(global::QuasaRo.Core.SvgPlugin.SvgConverter).AssemblyUnqualifiedName(), new RegenerateConverterSettings("image/svg+xml")},
            
            {typeof(global::QuasaRo.Core.Conversion.WebPConverter).AssemblyUnqualifiedName(), new RegenerateConverterSettings("image/webp")},
            
            {typeof(global::QuasaRo.Core.PdfEpsPlugin.PdfEpsConverter).AssemblyUnqualifiedName(), new RegenerateConverterSettings("application/postscript", "application/pdf", "image/eps")},

            {typeof(global::QuasaRo.Core.AzureMediaServices.MediaServiceConverter).AssemblyUnqualifiedName(), new RegenerateConverterSettings(typeof(global::QuasaRo.Core.AzureMediaServices.MediaServiceStorage))},

            {typeof(global::QuasaRo.Core.Lantavan.Play.LantavanPlayConverter).AssemblyUnqualifiedName(), new RegenerateConverterSettings(typeof(global::QuasaRo.Core.Lantavan.Play.LantavanPlayStorage))}
        };
        private IApplicationInstanceCache _applicationInstance;

        private IMediaConversionRepository MediaConversionRepository {
            get { return _mediaConversionRepository ?? (_mediaConversionRepository = IVObjectFactory.GetInstance<IMediaConversionRepository>()); }
        }

        protected IApplicationInstanceCache ApplicationInstance {
            get { return _applicationInstance ?? (_applicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>()); }
        }

        private IMediaConversionService MediaConversionService {
            get { return _mediaConversionService.Value; }
        }

        public ActionResult Index() {
            var model = new MediaConverterViewModel();
            PopulateModel(model);
            return View(model);
        }

        /// <summary>
        /// Only null lists are filled, so lists bound from a posted model survive a redisplay. The
        /// ViewBag messages are cleared here, which is why callers set their own messages after
        /// calling this.
        /// </summary>
        void PopulateModel(MediaConverterViewModel model) {

            if(model.RegisteredConverterTypes == null) {
                // Highest priority first, e.g. priorities 10, 5, 1 are listed in that order.
                model.RegisteredConverterTypes = MediaConversionRepository.GetAllMediaConverterTypes().OrderByDescending(c => c.Priority).ToList();
            }

            if(model.ActiveConverters == null) {
                model.ActiveConverters = ApplicationInstance.ActiveMediaConverters.ToList();
            }
            model.RegenerateMappings = ConverterMappings;

            ViewBag.RegenerateContentMessage = null;
            ViewBag.RegenerateContentErrorMessage = null;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(MediaConverterViewModel model) {
            // Only Priority is taken from the post. A posted id with no stored match is ignored,
            // and an unchanged priority causes no write and no notification. Example: posted 5
            // against stored 3 gives one update and one MediaConverterModified event.
            if(ModelState.IsValid) {
                var allMediaConverterTypes = MediaConversionRepository.GetAllMediaConverterTypes();
                foreach(var converterType in model.RegisteredConverterTypes) {
                    var existingMatching = allMediaConverterTypes.FirstOrDefault(m => m.MediaConverterTypeId == converterType.MediaConverterTypeId);
                    if(existingMatching != null) {
                        if(existingMatching.Priority != converterType.Priority) {
                            existingMatching.Priority = converterType.Priority;
                            MediaConversionRepository.UpdateMediaConverterType(existingMatching);
                            CacheEventHub.Instance.Notify(this, CacheEventType.MediaConverterModified, existingMatching.MediaConverterTypeId);
                        }
                    }
                }
                return RedirectToAction("Index");
            }

            PopulateModel(model);
            return View(model);
        }

        public ActionResult Add() {
            var model = new AddMediaConverterModel();
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Add(AddMediaConverterModel model) {
            if(ModelState.IsValid) {

                var dbConverterType = new DbMediaConverterType {
                    Priority = model.Priority
                };
                try {
                    // Builds a live instance from the typed-in name. A null result means the type
                    // does not implement IMediaConverter3 and is turned into the error below.
                    var converter = ActivatorUtil.CreateInstance<IMediaConverter3>(model.Type);
                    if(converter == null) {
                        throw new QuasaRoException("The supplied type does not implement the IMediaConverter3 interface");
                    }
                    var converterType = converter.GetType();
                    // The name is taken from the created instance's type, not from the raw input,
                    // so the stored value has the same form as the ConverterMappings keys.
                    dbConverterType.Type = converterType.AssemblyUnqualifiedName();

                    MediaConversionRepository.RegisterMediaConverterType(dbConverterType);
                    // as MediaConversionService does: the cached active converters learn of it
                    CacheEventHub.Instance.Notify(this, CacheEventType.MediaConverterCreated, dbConverterType.MediaConverterTypeId);
                    return RedirectToAction("Index");
                }
                catch (Exception ex) {
                    // Any failure, whether creating the instance or registering it, is shown
                    // against the Type field and the form is redisplayed.
                    ModelState.AddModelError("Type", ex.Message);
                }
                

           

            }
            return View(model);
        }

        public ActionResult Delete(int id) {
            // Confirmation page; an unknown id gives 404 before anything is shown.
            var converterType = MediaConversionRepository.GetAllMediaConverterTypes().FirstOrDefault(m => m.MediaConverterTypeId == id);
            if(converterType == null) {
                return HttpNotFound();
            }

            var model = new DeleteMediaConverterViewModel {
                MediaConverterTypeId = id,
                Type = converterType.Type
            };
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(DeleteMediaConverterViewModel model) {
            // No existence check here; the id comes straight from the posted form.
            MediaConversionRepository.DeleteMediaConverterType(model.MediaConverterTypeId);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaConverterModified, model.MediaConverterTypeId);
            return RedirectToAction("Index");
        }

        /// <summary>
        /// A converter needs a row in the repository and an entry in ConverterMappings, otherwise
        /// the result is 404. Both filters run when both are set, and each adds one line to the
        /// result messages.
        /// </summary>
        public ActionResult RegenerateContentForConverterThatIsNotConvertedByConverter(int id) {
            var converterType = MediaConversionRepository.GetAllMediaConverterTypes().FirstOrDefault(m => m.MediaConverterTypeId == id);
            if(converterType == null) {
                return HttpNotFound(String.Format("No converter with id {0} was found",id));
            }

            RegenerateConverterSettings regenerateConverterSettings;

            if(!ConverterMappings.TryGetValue(converterType.Type, out regenerateConverterSettings)) {
                return HttpNotFound("No mapping found for converter type "+converterType.Type);
            }

            if(regenerateConverterSettings == null) {
                return HttpNotFound("No settings found for converter type " + converterType.Type);
            }

            var model = new RegenerateContentForConverterModel();

            // content type based filter (if exist)
            if(regenerateConverterSettings.OriginalContentTypes != null && regenerateConverterSettings.OriginalContentTypes.Count > 0) {
                foreach(var contentType in regenerateConverterSettings.OriginalContentTypes) {
                    var count = MediaConversionService.MarkContentForRegenerate(contentType, id);
                    model.Messages.Add(String.Format("Marked {0} content for regeneration based on content type {1} for converter {2} ({3})",count,contentType,converterType.Type,id));
                }
                
            }

            // storage based filter (if exits)
            if(regenerateConverterSettings.OriginalStorageType != null) {
                var storageTypeName = regenerateConverterSettings.OriginalStorageType.AssemblyUnqualifiedName();
                // Matched by type name among the currently active storages; an inactive or absent
                // storage gives 404.
                var storage = ApplicationInstance.ActiveMediaStorages.FirstOrDefault(s => s.TypeName == storageTypeName);
                if(storage == null) {
                    return HttpNotFound("No storage found for type "+storageTypeName);
                }
                var count = MediaConversionService.MarkContentInStorageForRegenerate(storage.Id);
                model.Messages.Add(String.Format("Marked {0} content for regeneration which original is stored in storage {1} ({2})",count,storage.TypeName,storage.Id));

            }
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> RegenerateContentForMediaItem(int? id) {
            var model = new MediaConverterViewModel();
            PopulateModel(model);
            try {
                // Throwing here sends the message into RegenerateContentErrorMessage through the
                // catch below.
                if(id == null || id <= 0) {
                    throw new ArgumentException("You must supply an id for the media item you would like to regenerate",nameof(id));
                }

                var mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();

                var conversionMarked = await mediaContentRepository.MarkConversionsForRegenerateMediaAsync(id.Value);
                
                // A null result from the repository is reported as 0 marked references.
                ViewBag.RegenerateContentMessage = string.Format("Marked {0} content references for regeneration. Will be regenerated on next request or when the regenerate content job is run.", conversionMarked?.Count ?? 0);
            }
            catch (Exception ex) {
                
                ViewBag.RegenerateContentErrorMessage = ex.Message;
            }
            return View("index",model);
        }
    }

    /// <summary>
    /// Regeneration filter for one converter; each constructor sets just one of the two properties.
    /// </summary>
    public class RegenerateConverterSettings {

        /// <summary>
        /// Example: three strings give a three-item OriginalContentTypes list and a null
        /// OriginalStorageType.
        /// </summary>
        public RegenerateConverterSettings(params string[] originalContentTypes) {
            OriginalContentTypes = originalContentTypes;
        }

        public RegenerateConverterSettings(Type originalStorageType) {
            OriginalStorageType = originalStorageType;
        }



        public IList<string> OriginalContentTypes { get; set; }

        public Type OriginalStorageType { get; set; }

    }

    public class RegenerateConverterFilter
    {
    }
    


    public class RegenerateContentForConverterModel
    {

        /// <summary>
        /// Initialised so the regenerate action can add messages without a null check.
        /// </summary>
        public IList<string> Messages { get; set; } = new List<string>();

    }

    public class DeleteMediaConverterViewModel
    {
        public int MediaConverterTypeId { get; set; }
        public string Type { get; set; }

    }

    /// <summary>
    /// RegisteredConverterTypes and ActiveConverters stay null until PopulateModel or model binding
    /// fills them.
    /// </summary>
    public class MediaConverterViewModel {
        public IList<DbMediaConverterType> RegisteredConverterTypes { get; set; }
        public IList<QuasaRo.Core.Common.Data.CorePluginInfo<IMediaConverterBase>> ActiveConverters { get; set; }

        public Dictionary<string, RegenerateConverterSettings> RegenerateMappings { get; set; }
    }
}
