/*
 * Serves the organize screen, where users assign categories, metadata and a vault to media items,
 * and saves those changes through the media service. The GET actions Index, Items and Move each
 * query OrganizeItem with categories, agreements, duplicate version and selected metadata
 * included. Each builds an OrganizeModel and marks every item as analyzable when its original
 * content type is in SupportedImageFormats. The POST actions share SaveModel: a non-null response
 * goes through RedirectToPostSave, and a null one redisplays the Index view with model errors.
 * AnalyzeImage returns stored, translated tags and a caption for one version, or queues an
 * analysis job when the stored data lacks the chosen language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using System.Web.UI;
using QuasaRo.Core.Service.Jobs;
using Valnomex.CookieStorage;
using QuasaRo.Core.CognitiveService.Azure.Data;
using QuasaRo.Common.Lib.StructureMap;
using System.Threading;
using QuasaRo.Abstractions;
using Newtonsoft.Json;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.UI.Mvc.Controllers
{
	[MvcAuthorize]
	public class OrganizeController : ControllerBase
	{
		/// <summary>
		/// Compared exactly with each original content type through Contains, so the match is
		/// case-sensitive: "image/JPEG" would not count as supported.
		/// </summary>
		private static readonly string[] SupportedImageFormats = new string[] {
			"image/gif",
			"image/jpeg",
			"image/jpg",
			"image/png",
			"image/bmp",
			"image/tiff",
			"image/webp"
		};

		public OrganizeController()
		{
		}

		public OrganizeController(IServiceFactory serviceFactory)
			: base(serviceFactory)
		{
		}

		/// <summary>
		/// A null id lists recent items, "lightbox" in any case lists the lightbox items, and any
		/// other id lists the current uploaded batch and sets InUploadFlow.
		/// </summary>
		public ActionResult Index(string id)
		{
			bool inUploadFlow = false;
			IIVQueryable<OrganizeItem> viewsQ = Client.Query<OrganizeItem>().Include(x => x.Categories).Include(x => x.Agreements).Include(m => m.DuplicateVersionId).Include(x => x.Metadata.Where(m => m.IsDefinedInVault)).Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Tags.MetadataDefinitionId)).Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Description.MetadataDefinitionId));

			List<OrganizeItem> viewsList = null;
			if (id == null)
			{
				// Takes up to 20 analyzed-and-stored items and up to 20 whose original content is
				// stored but not yet analyzed. Union merges them and drops duplicates by
				// OrganizeItem equality, so the list holds at most 40.
				List<OrganizeItem> ready = viewsQ.Where("MediaItemState:" + MediaItemStates.AnalyzedAndStored).Take(20).ToList();
				List<OrganizeItem> pendingAnalysisResultWrite = viewsQ.Where("MediaItemState:" + MediaItemStates.OriginalContentStored).Take(20).ToList();
				viewsList = ready.Union(pendingAnalysisResultWrite).ToList();
			}
			else
			{
				IList<int> items;


				if (string.Equals(id, "lightbox", StringComparison.CurrentCultureIgnoreCase))
				{
					items = CommandLineParameters.Current.LightboxItems;
				}
				else
				{
					items = CommandLineParameters.Current.UploadedMediaBatch;
					inUploadFlow = true;
				}


				// For an empty or null list, viewsList stays null and CreateItems receives null.
				if (items != null && items.Count > 0)
				{
					viewsQ = viewsQ.Where(x => items.Contains(x.Id));
					viewsList = viewsQ.ToList();
				}
			}

			//Load images
			OrganizeModel model = new OrganizeModel
			{
				Items = OrganizeModel.CreateItems(viewsList),
				InUploadFlow = inUploadFlow
			};

			// One content reference lookup runs per item. Only the original content's type decides
			// CanBeAnalyzed.
			for (int i = 0; i < model.Items.Count; i++) {
				var originalMediaContent = MediaContentService.GetOriginalMediaContentReference( model.Items[i].VersionId );
				model.Items[i].CanBeAnalyzed = SupportedImageFormats.Contains( originalMediaContent.ContentType );
			}

			// BatchId keeps the route id, so the POST can restore it from the route when it
			// redisplays the form.
			PopulateModel(model, id);
			return View(model);
		}

		public ActionResult CancelAndDeleteFiles()
		{
			// The batch is cleared after deletion, so a later Index call with a batch id finds no
			// items.
			MediaService.DeleteMediaItems(CommandLineParameters.Current.UploadedMediaBatch.ToList());
			CommandLineParameters.Current.UploadedMediaBatch = null;

			return RedirectToAction("Index", "Library");
		}

		public ActionResult Lightbox()
		{
			return RedirectToAction("Index", new { id = "lightbox" });
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Index(OrganizeModel model)
		{
			// SaveModel returns null both when validation fails and when saving throws, so null
			// always means the form is shown again.
			MediaServiceSaveResponse mediaServiceSaveResponse = SaveModel(model);

			if (mediaServiceSaveResponse != null)
			{
				return RedirectToPostSave(mediaServiceSaveResponse);
			}

			// The batch id comes from the route, not from the posted model.
			object batchId = ControllerContext.RouteData.Values["id"];
			PopulateModel(model, batchId != null ? batchId.ToString() : null);
			return View(model);
		}

		private ActionResult RedirectToPostSave(MediaServiceSaveResponse mediaServiceSaveResponse)
		{
			// Redirects to WaitForIt only when search is enabled and at least one job was queued.
			// The job ids are converted to strings and joined by Csv into the single jobIds route
			// value.
			if (AssetService.SearchEnabled() && mediaServiceSaveResponse != null && mediaServiceSaveResponse.QueuedJobId?.Count > 0)
			{
				string jobIds = mediaServiceSaveResponse.QueuedJobId.Select(i => i.ToString()).ToList().Csv();
				return RedirectToAction("WaitForIt", new { jobIds = jobIds });
			}
			else
			{
				return RedirectToAction("Index", "Library");
			}
		}

		private void PopulateModel(OrganizeModel model, string id)
		{
			model.BatchId = id;
			model.AllCategories = CategoryService.GetCategories();
		}

		/// <summary>
		/// id is a comma-separated list such as "3,5,9". A non-numeric part makes int.Parse throw,
		/// and a null id makes Split throw. Both are caught below and show an empty model with the
		/// exception message.
		/// </summary>
		public ActionResult Items(string id)
		{
			try
			{
				string[] strIds = id.Split(',');
				List<int> mediaItemIds = strIds.Select(int.Parse).ToList();
				List<OrganizeItem> viewsList = null;
				IIVQueryable<OrganizeItem> viewsQ = Client.Query<OrganizeItem>().Include(x => x.Categories).Include(x => x.Agreements).Include(m => m.DuplicateVersionId).Include(x => x.Metadata.Where(m => m.IsDefinedInVault)).Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Tags.MetadataDefinitionId)).Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Description.MetadataDefinitionId));

				if (mediaItemIds.Count > 0)
				{
					viewsQ = viewsQ.Where(x => mediaItemIds.Contains(x.Id));
					viewsList = viewsQ.ToList();
				}

				//Load images
				OrganizeModel model = new OrganizeModel
				{
					Items = OrganizeModel.CreateItems(viewsList),
					InMoveFlow = false,
					InUploadFlow = false
				};
				for( int i = 0; i < model.Items.Count; i++ ) {
					var originalMediaContent = MediaContentService.GetOriginalMediaContentReference( model.Items[i].VersionId );
					model.Items[i].CanBeAnalyzed = SupportedImageFormats.Contains( originalMediaContent.ContentType );
				}

				// BatchId here is the raw id list, not an upload batch.
				PopulateModel(model, id);
				return View("Index", model);
			}
			catch (Exception ex)
			{
				ModelState.AddModelError(string.Empty, ex.Message);
				return View("Index", new OrganizeModel());
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Items(OrganizeModel model)
		{
			MediaServiceSaveResponse mediaServiceSaveResponse = SaveModel(model);

			if (mediaServiceSaveResponse != null)
			{
				return RedirectToPostSave(mediaServiceSaveResponse);
			}

			// Only the categories are reloaded, and BatchId keeps the posted value.
			model.AllCategories = CategoryService.GetCategories();
			return View("Index", model);
		}

		/// <summary>
		/// Prepares the items in id for moving into vaultId. It loads each item's current vault and
		/// the target vault with the user's role and metadata definitions.
		/// </summary>
		public ActionResult Move(string id, int vaultId)
		{
			string[] strIds = id.Split(',');
			List<int> mediaItemIds = strIds.Select(int.Parse).ToList();
			var viewsQ = Client.Query<OrganizeItem>().Where(x => mediaItemIds.Contains(x.Id)).Include(x => x.Categories).
				Include(x => x.Agreements).Include(m => m.DuplicateVersionId).Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Tags.MetadataDefinitionId)).
				Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == MetadataDefinitionCache.Description.MetadataDefinitionId));

			// a query of its own: running viewsQ twice would ask its metadata includes twice (the provider keeps one parsed query)
			List<int> currentAndTargetVaultIds = Client.Query<OrganizeItem>().Where(x => mediaItemIds.Contains(x.Id)).ToList().Select(v => v.VaultId).Distinct().ToList();
			// If the target is already one of the current vaults, the id appears twice, but the
			// Contains filter still returns that vault once.
			currentAndTargetVaultIds.Add(vaultId);
			List<Vault> Vaults = Client.Query<Vault>().Include(v => v.CurrentUserRole).Include(v => v.MetadataDefinitions).Where(v => currentAndTargetVaultIds.Contains(v.Id)).ToList();

			// Check if user has access to all current vaults of all medias 
			// A userw where currentUserRole: Collaborator (3), Admin (4) should enter here 
			bool allCurrentVaultsAreOk = Vaults.Any(v => v.CurrentUserRole < VaultRoles.Contribute);
			// When any loaded vault gives the user a role below Contribute, the move view is never
			// shown.
			if (allCurrentVaultsAreOk)
			{
				return RedirectToAction("Index", "Library");
			}
			// Single throws when the query did not return the target vault.
			Vault targetVault = Vaults.Single(v => v.Id == vaultId);

			// Adds one metadata include per definition of the target vault, so the loaded items
			// carry the fields that vault defines.
			targetVault.MetadataDefinitions.Select(m => m.MetadataDefinition.Id).ToList().ForEach(i => viewsQ = viewsQ.
				Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == i)));

			//Load images
			List<OrganizeItem> viewsList = viewsQ.ToList();

			foreach (OrganizeItem m in viewsList)
			{
				// The vault is changed only in memory here. It is saved when the posted model has
				// InMoveFlow set, which adds the Vault save option.
				m.VaultId = vaultId;
				if (m.Metadata != null)
				{
					foreach (Metadata meta in m.Metadata)
					{
						// IsMandantory takes the target vault's setting for the definition, and is
						// false when the target does not define it. SingleOrDefault throws if the
						// target lists the same definition twice.
						meta.IsMandantory = targetVault.MetadataDefinitions.Where(md => md.MetadataDefinition.Id == meta.MetadataDefinitionId).Select(md => md.IsMandatory).SingleOrDefault();
					}
				}
			}

			OrganizeModel model = new OrganizeModel() { AllCategories = CategoryService.GetCategories(), Items = OrganizeModel.CreateItems(viewsList), InMoveFlow = true, InUploadFlow = false };
			for (int i = 0; i < model.Items.Count; i++)
			{
				var originalMediaContent = MediaContentService.GetOriginalMediaContentReference( model.Items[i].VersionId );
				model.Items[i].CanBeAnalyzed = SupportedImageFormats.Contains( originalMediaContent.ContentType );
			}

			return View("Index", model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Move(OrganizeModel model)
		{
			MediaServiceSaveResponse mediaServiceSaveResponse = SaveModel(model);

			if (mediaServiceSaveResponse != null)
			{
				return RedirectToPostSave(mediaServiceSaveResponse);
			}

			model.AllCategories = CategoryService.GetCategories();
			return View("Index", model);
		}

		public ActionResult WaitForIt()
		{
			return View();
		}

		/// <summary>
		/// Returns no JSON when either service connection string is missing.
		/// </summary>
		public JsonResult AnalyzeImage( int versionId ) {

			var missingTranslatorApi = string.IsNullOrEmpty( ConnectionStringUtil.GetConnectionString( "AzureTranslator" ) );
			var missingAiApi = string.IsNullOrEmpty( ConnectionStringUtil.GetConnectionString( "CognitiveServices" ) );
			if (missingTranslatorApi || missingAiApi )
			{
				// Nothing to return, information is required
				return null;
			}

			string language = GetUiLanguageForAzureTranslation();

			AnalyzeImageResult result = new AnalyzeImageResult();
			ImageAnalyzerResponse analysisData = GetImageAnalysisData( versionId );
			if( analysisData != null ) {
				// The setting is a percentage: 70 becomes 0.7.
				double minConfidence = DbApplicationSettingsHelper.ImageAnalyzerMinConfidence * 0.01;
				var translatedTags = analysisData.GetTranslatedTags( minConfidence, language );
				var translatedCategories = analysisData.GetTranslatedCategories( language );
				// Categories come first, then tags, with case-insensitive duplicates removed. For
				// example, categories ["Outdoor"] and tags ["outdoor","tree"] give
				// ["Outdoor","tree"].
				result.Tags = ( translatedCategories ?? Enumerable.Empty<string>() ).Concat( translatedTags ?? Enumerable.Empty<string>() ).Distinct( StringComparer.OrdinalIgnoreCase ).ToList();
				result.Description = analysisData.GetTranslatedCaptions( minConfidence, language ).FirstOrDefault();
				// ToList never yields null, so stored data is always returned once analysisData is
				// non-null.
				if( result.Tags != null || !String.IsNullOrEmpty( result.Description ) ) {
					return this.Json2( result );
				}
			}

			// Start queued analysis job
			var operationId = AzureImageAnalyzerQueueDispatcher.EnqueueAzureImageAnalysis( new[] { versionId }, language );
			result.QueuedOperationId = operationId;
			return this.Json2( result );

		}

		/// <summary>
		/// Returns null when there is no analysis definition, no stored metadata for the version,
		/// or any tag, category or caption translation missing for the language. Each null makes
		/// AnalyzeImage queue a new analysis.
		/// </summary>
		private ImageAnalyzerResponse GetImageAnalysisData( int versionId ) {

			var repository = IVObjectFactory.GetInstance<IMetadataRepository>();
			var metadataDefinition = MetadataDefinitionCache.AzureImageAnalysis;
			if( metadataDefinition == null ) {
				return null;
			}
			var metadata = repository.Get( versionId, metadataDefinition.MetadataDefinitionId );
			if( metadata == null ) {
				return null;
			}

			// A null stored value deserializes from "{}" into an empty response.
			var analysisData = JsonConvert.DeserializeObject<ImageAnalyzerResponse>( metadata.Value?.ToString() ?? "{}" );
			var minConfidence = DbApplicationSettingsHelper.ImageAnalyzerMinConfidence * 0.01;
			// Recomputes the same confidence and language as AnalyzeImage, so both check the same
			// translation set.
			var language = GetUiLanguageForAzureTranslation();
			if( !analysisData.HasTagTranslations( minConfidence, language ) || !analysisData.HasCategoryTranslations(language) || !analysisData.HasCaptionTranslations( minConfidence, language ) ) {
				// Missing tags/captions for UI language, return null and queue analysis job
				return null;
			}

			return analysisData;
		}

		/// <summary>
		/// A configured language is returned unchecked. Otherwise the UI culture is used, UiLang
		/// overrides it, anything outside the list becomes "en", and "no" becomes "nb". For
		/// example, a culture of "fr" gives "en".
		/// </summary>
		private string GetUiLanguageForAzureTranslation() {
			// Use English as fallback 
			var supportedTranslations = new[] { "en", "sv", "de", "nb", "no" };

			var language = DbApplicationSettingsHelper.ImageAnalyzerLanguage;
			if( String.IsNullOrEmpty( language ) ) {
				// Not configured, default to UI language
				language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
				if( !String.IsNullOrEmpty( CommandLineParameters.Current.UiLang ) ) {
					language = CommandLineParameters.Current.UiLang;
				}
				// Ensure translation is supported
				if( !supportedTranslations.Contains( language ) ) {
					language = "en";
				}
				if( language == "no" ) {
					// Translate Norwegian (legacy) to Norwegian Bokmål (nb)
					language = "nb";
				}
			}

			return language;
		}

		public ActionResult RefreshCategoryTree()
		{
			var model = CategoryService.GetCategories();
			return PartialView("_categoryTree", model);
		}

		/// <summary>
		/// Categories and MarkAsOrganized are always saved. Metadata is added when any item has
		/// metadata, and Vault is added in the move flow. When ModelState is invalid nothing is
		/// saved and null is returned. An exception adds a localized error followed by its message
		/// in brackets.
		/// </summary>
		internal MediaServiceSaveResponse SaveModel(OrganizeModel model)
		{
			try
			{
				MediaServiceSaveOptions mediaServiceSaveOptions = MediaServiceSaveOptions.Categories | MediaServiceSaveOptions.MarkAsOrganized;

				if (model.Items.Any(i => i.Metadata != null))
				{
					mediaServiceSaveOptions |= MediaServiceSaveOptions.Metadata;
				}

				if( model.InMoveFlow ) {
					mediaServiceSaveOptions |= MediaServiceSaveOptions.Vault;
				}

				if (ModelState.IsValid)
				{
					// Selected category ids become Category objects that carry only their Id.
					List<MediaItem> mediaItems = model.Items.Select(i => new MediaItem
					{
						Id = i.Id,
						Name = i.Name,
						VaultId = i.VaultId,
						Categories = i.SelectedCategories.Select(id => new Category { Id = id }).ToList(),
						Metadata = i.CreateMetadata()
					}).ToList();

					return MediaService.Save(new MediaServiceSaveRequest()
					{
						MediaItems = mediaItems,
						SaveOptions = mediaServiceSaveOptions
					});
				}
			}
			catch (Exception e)
			{
				string errorMsg = ResourceProvider.GetGlobalResourceValue<string>("Organize", "ErrorSavingMediaItem");
				this.ModelState.AddModelError(String.Empty, errorMsg + " [" + e.Message + "]");
			}
			return null;
		}

		/// <summary>
		/// The JSON shape returned by AnalyzeImage. QueuedOperationId stays 0 when stored analysis
		/// data was returned.
		/// </summary>
		private class AnalyzeImageResult
		{
			public IList<string> Tags { get; set; }

			public string Description { get; set; }

			public int QueuedOperationId { get; set; }
		}
	}
}
