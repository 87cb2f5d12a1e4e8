/*
 * Runs queued Azure image analysis for media versions and stores the result, with its labels
 * translated into one language, as metadata on each version. EnqueueAzureImageAnalysis queues the
 * work and triggers the queue job, whose call to HandleOperation passes the deserialized argument
 * into EnsureAzureImageAnalyzer. For each version, the code picks a 400-pixel-wide rendition,
 * falling back to PNG when the JPEG content type is unsupported. It sends a SAS-token URL to the
 * analyzer only when no stored result exists, and translates categories, tags and captions above
 * the confidence threshold in one batched call. After the loop, only media items whose saved
 * version is their current version are queued for search reindexing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.CognitiveService.Azure;
using QuasaRo.Core.CognitiveService.Azure.Data;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Translator.Azure;
using QuasaRo.Core.Translator.Azure.Data;
using QuasaRo.Core.Util;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Vidispine.Common;
using Image = QuasaRo.Common.Data.Image;
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

namespace QuasaRo.Core.Service.Jobs
{
    public class AzureImageAnalyzerQueueDispatcher : IQueueDispatcher
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Resolved once per dispatcher instance; its Id is the key under which the analysis JSON
        /// is read and written for each version.
        /// </summary>
        private readonly MetadataDefinition _azureImageAnalysisDefinition =
            IVObjectFactory.GetInstance<IMetadataDefinitionCache>().AzureImageAnalysis.ToMetadataDefinition();

        private readonly IDbApplicationSettingsHelper _dbApplicationSettingsHelper =
            IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();

        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureImageAnalyzerQueueDispatcher));

        /// <summary>
        /// Matched against Image.ContentType with exact string comparison, so a value differing
        /// only in case is rejected.
        /// </summary>
        private static readonly string[] SupportedImageFormats =
        {
            "image/gif", "image/jpeg", "image/jpg", "image/png", "image/bmp"
        };

        /// <summary>
        /// Images narrower or shorter than this many pixels are skipped, so 49x400 is rejected and
        /// 50x50 passes.
        /// </summary>
        private static readonly int MinPixelDimension = 50;

        /// <summary>
        /// Static, so the resolved format is shared by every dispatcher instance in the process.
        /// </summary>
        private static MediaFormatBase _formatWidth400;

        private static MediaFormatBase _formatWidth400Png;

        /// <summary>
        /// Looks up the indexed medium JPEG format on first access and reuses it afterwards; a null
        /// lookup result is not cached, so the next access looks it up again.
        /// </summary>
        internal static MediaFormatBase FormatWidth400
        {
            get
            {
                if (_formatWidth400 != null)
                {
                    return _formatWidth400;
                }

                _formatWidth400 = IVObjectFactory.GetInstance<IMediaFormatService>()
                    .GetIndexedFormat(IndexFormat.MediumImageJpg);
                return _formatWidth400;
            }
        }

        /// <summary>
        /// Builds a PNG thumbnail format that scales to fit a width of 400 (height 0) and takes the
        /// first stored format matching it; like FormatWidth400, a null result is not cached and is
        /// searched again on the next access.
        /// </summary>
        internal static MediaFormatBase FormatWidth400Png
        {
            get
            {
                if (_formatWidth400Png != null)
                {
                    return _formatWidth400Png;
                }

                IMediaFormatService mediaFormatService = IVObjectFactory.GetInstance<IMediaFormatService>();
                var thumbnailFormat = new ThumbnailFormat();
                thumbnailFormat.MediaFormatOutputType = MediaFormatOutputTypes.Png;
                thumbnailFormat.Effects.Add(new ResizeEffect(400, 0, ResizeMode.ScaleToFit));
                var searchFormat = thumbnailFormat;
                var query = new MediaFormatQuery{Filter = new MediaFormatFilter{Format = searchFormat}};
                _formatWidth400Png = mediaFormatService.Find(query).FirstOrDefault();
                return _formatWidth400Png;
            }
        }

        /// <summary>
        /// Returns true after processing EnsureAzureImageAnalyzer, false for
        /// EnsureAllAzureImageAnalyzer without doing any work, and null for any other operation
        /// type.
        /// </summary>
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            switch (queuedOperation.Operation)
            {
                case QueuedOperations.EnsureAzureImageAnalyzer:
                    Log.Debug("EnsureAzureImageAnalyzer");
                    var argument =
                        JsonConverter.Default.Deserialize<EnsureAzureImageAnalyzerArgument>(queuedOperation.Argument);
                    // The count is the number of versions whose metadata was saved, not the number
                    // of versions requested.
                    int numberOfAnalyzedImages =
                        EnsureAzureImageAnalyzer(argument.Versions, argument.UiLang, cancellationToken);
                    Log.Debug(string.Format("Ensured ImageAnalyzer for {0} versions. Analyzed image data for {1} versions.", argument.Versions.Length, numberOfAnalyzedImages));
                    return true;
                case QueuedOperations.EnsureAllAzureImageAnalyzer:
                    Log.Debug("EnsureAllAzureImageAnalyzer");
                    return false;
            }
            return null;
        }

        /// <summary>
        /// Stores the version ids and language as a queued EnsureAzureImageAnalyzer operation, then
        /// asks the scheduler to run ProcessQueuedOperationsJob, and returns the new queued
        /// operation id.
        /// </summary>
        public static int EnqueueAzureImageAnalysis(int[] versionIds, string uiLang)
        {
            var queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();

            var argument = new EnsureAzureImageAnalyzerArgument {
                Versions = versionIds,
                UiLang = uiLang
            };

            int queuedOperationId = queuedOperationRepository.Create(
                QueuedOperations.EnsureAzureImageAnalyzer,
                argument,
                null,
                null,
                0);

            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");

            return queuedOperationId;
        }

        /// <summary>
        /// Cancellation passes through unchanged. Any other exception becomes a postponement of the
        /// whole operation by one minute, with the original as inner exception. Versions saved
        /// before the failure keep their metadata, and on retry the translation checks below skip
        /// them.
        /// </summary>
        private int EnsureAzureImageAnalyzer(int[] versions, string uiLang, ICancellationToken cancellationToken)
        {
            try
            {
                return EnsureAzureImageAnalyzerInner(versions, uiLang, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new QueuedOperationPostponedException("Cannot retrieve Azure Image analysis right now", TimeSpan.FromMinutes(1), ex);
            }
        }

        /// <summary>
        /// Returns the number of versions whose result was saved. A version is skipped without
        /// counting when it is complete, deleted, unusable or fails with a per-version error.
        /// </summary>
        private int EnsureAzureImageAnalyzerInner(int[] versions, string language, ICancellationToken cancellationToken)
        {
            var mediaVersionService = IVObjectFactory.GetInstance<IMediaVersionService>();
            var mediaContentService = IVObjectFactory.GetInstance<IMediaContentService>();
            var metadataRepo = IVObjectFactory.GetInstance<IMetadataRepository>();
            // Maps each saved version id to its media item id; used after the loop to decide which
            // assets need reindexing.
            Dictionary<int, int> assetVersionIds = new Dictionary<int, int>();

            foreach (int versionId in versions)
            {
                // The setting is a percentage, so 60 becomes 0.6. Because it is read inside the
                // loop, a change to the setting affects later versions in the same run.
                double minConfidence = _dbApplicationSettingsHelper.ImageAnalyzerMinConfidence * 0.01;
                cancellationToken.ThrowIfCancellationRequested();
                var metadata = metadataRepo.Get(versionId, _azureImageAnalysisDefinition.Id);
                // A version with stored analysis that already has category, tag and caption
                // translations for the language needs no work and is skipped.
                if (metadata != null && !string.IsNullOrEmpty(metadata.Value as string))
                {
                    var currentResult = JsonConvert.DeserializeObject<ImageAnalyzerResponse>(metadata.Value?.ToString() ?? "{}");
                    if (currentResult.HasCategoryTranslations(language) &&
                        currentResult.HasTagTranslations(minConfidence, language) &&
                        currentResult.HasCaptionTranslations(minConfidence, language))
                    {
                        continue;
                    }
                }

                try
                {
                    Log.Debug(string.Format("Working with versionId {0}", versionId));
                    var mediaVersion = mediaVersionService.GetMediaVersion(versionId);

                    // Check that we still have a MediaVersion
                    if (mediaVersion == null)
                    {
                        Log.Warn(string.Format("Media version id {0} was not found. Seems to have been deleted. Ignoring", versionId));
                        continue;
                    }

                    // Requests the 400-wide JPEG rendition; the null cast picks the overload that
                    // takes CorePublishInfo.
                    var contentReference = mediaContentService.GetOrCreateMediaVersionContentReference(
                        versionId, FormatWidth400.Id, (CorePublishInfo)null);

                    // If the rendition is not an Image or its content type is outside
                    // SupportedImageFormats, the PNG rendition is used instead.
                    if (!VerifyImageFormat(contentReference.Media as Image))
                    {
                        contentReference = mediaContentService.GetOrCreateMediaVersionContentReference(
                            versionId, FormatWidth400Png.Id, (CorePublishInfo)null);
                    }

                    if (contentReference.Deleted || (contentReference.MediaVersion?.Deleted ?? false))
                    {
                        continue;
                    }

                    // Re-checks the chosen rendition (possibly the PNG one) for type, format and
                    // minimum size before any network call to the analyzer.
                    if (!VerifyAzureImageAnalyzerApiRequirements(contentReference.Media as Image))
                    {
                        Log.Info("Content " + contentReference.MediaContentReferenceId + " does not meet API requirements, skipping item.");
                        continue;
                    }

                    ExternalMediaContent content;
                    try
                    {
                        // Asks for a URI carrying a SAS token valid for 60 units of the service's
                        // token duration, so the analyzer can fetch the image directly.
                        content = mediaContentService.GetMediaContent(contentReference,
                            new MediaContentRequestParameters(MediaContentRequestFormat.UriWithSasToken, sasTokenDuration: 60)) as ExternalMediaContent;
                    }
                    catch (ContentNotFoundException e)
                    {
                        Log.Warn("Content " + contentReference.MediaContentReferenceId + " was not found. Skipping item", e);
                        continue;
                    }

                    // The as cast yields null when the service returns content that is not
                    // ExternalMediaContent, so there is no URL to send.
                    if (content == null)
                    {
                        Log.Warn(string.Format("Failed to retrieve ExternalMediaContent for Azure Image analyzer for version {0}", versionId));
                        continue;
                    }
                    Log.Debug(string.Format("Retrieved Uri with Sas token for version {0}", versionId));

                    ImageAnalyzerResponse result;
                    // Get image description from Azure, an existing metadata may have missing info
                    if (metadata == null || string.IsNullOrEmpty(metadata.Value as string))
                    {
                        result = QuasaRo.Core.CognitiveService.Azure.CognitiveService.AnalyzeImage(content.RedirectUrl);
                    }
                    else
                    {
                        // Reparsing the stored JSON keeps earlier analysis and translations, so
                        // only the missing language is added below.
                        result = JsonConvert.DeserializeObject<ImageAnalyzerResponse>(metadata.Value?.ToString() ?? "{}");
                    }

                    // Removing "others_" category (as we don't translate this)
                    result.Categories.RemoveAll(x => x.Name == "others_");

                    // Check if we have to do any translations at all
                    var listOfTexts = new List<string>();
                    // These counts split one flat text list into consecutive segments in the order
                    // categories, tags, captions. For example, 2 categories, 3 passing tags and 1
                    // passing caption give 6 texts: categories use translations 0-1, tags 2-4 and
                    // the caption 5.
                    int categoryTranslationsNeeded = 0;
                    int tagTranslationsNeeded = 0;
                    int captionTranslationsNeeded = 0;
                    // Each section is sent only when it lacks translations for the language, so a
                    // section already done contributes zero texts and shifts the later offsets
                    // down. Categories are sent without confidence filtering.
                    if (!result.HasCategoryTranslations(language) && result.Categories.Any())
                    {
                        listOfTexts.AddRange(result.Categories.Select(c => c.Name));
                        categoryTranslationsNeeded = result.Categories.Count;
                    }
                    if (!result.HasTagTranslations(minConfidence, language) && result.Tags.Any())
                    {
                        listOfTexts.AddRange(result.Tags.Where(t => t.Confidence >= minConfidence).Select(t => t.Name));
                        tagTranslationsNeeded = result.Tags.Count(t => t.Confidence >= minConfidence);
                    }
                    if (!result.HasCaptionTranslations(minConfidence, language) && result.Description.Captions.Any())
                    {
                        listOfTexts.AddRange(result.Description.Captions.Where(c => c.Confidence >= minConfidence).Select(t => t.Text));
                        captionTranslationsNeeded = result.Description.Captions.Count(t => t.Confidence >= minConfidence);
                    }

                    if (listOfTexts.Any())
                    {
                        // Translates every text into the single requested language; each result's
                        // first translation is used below.
                        List<AzureTranslation> translations = AzureTranslator.Translate(listOfTexts, new[] {language});

                        // Translations are applied only when exactly one result per text comes
                        // back. Otherwise the analysis is saved untranslated, the checks still
                        // fail on the next run, and translation is tried again.
                        if (translations != null && translations.Any() && translations.Count == listOfTexts.Count)
                        {
                            // Set category translations
                            if (categoryTranslationsNeeded > 0)
                            {
                                // Every category was sent in list order, so Categories[i] pairs
                                // directly with translations[i].
                                for (int i = 0; i < categoryTranslationsNeeded; i++)
                                {
                                    if (result.Categories[i].Translations == null)
                                    {
                                        result.Categories[i].Translations = new List<TranslatedText>();
                                    }

                                    result.Categories[i].Translations.Add(new TranslatedText
                                    {
                                        Language = translations[i].Translations.First().To,
                                        TranslatedNames = translations[i].Translations.First().Text
                                    });
                                }
                            }

                            // Set tag translations
                            if (tagTranslationsNeeded > 0)
                            {
                                // Offsets follow the tags passing minConfidence in their list
                                // order, the same tags and order that were sent.
                                var tagsToTranslate = result.Tags.Where(t => t.Confidence >= minConfidence).ToList();
                                for (int i = 0; i < tagTranslationsNeeded; i++)
                                {
                                    if (tagsToTranslate[i].Translations == null)
                                    {
                                        tagsToTranslate[i].Translations = new List<TranslatedText>();
                                    }

                                    tagsToTranslate[i].Translations.Add(new TranslatedText
                                    {
                                        Language = translations[i + categoryTranslationsNeeded].Translations.First().To,
                                        TranslatedNames = translations[i + categoryTranslationsNeeded].Translations.First().Text
                                    });
                                }
                            }

                            // Set caption translations
                            if (captionTranslationsNeeded > 0)
                            {
                                // Same offset rule as tags: captions passing minConfidence are
                                // taken in list order, and their translations start after all
                                // category and tag entries.
                                var captionsToTranslate = result.Description.Captions.Where(c => c.Confidence >= minConfidence).ToList();
                                for (int i = 0; i < captionTranslationsNeeded; i++)
                                {
                                    if (captionsToTranslate[i].Translations == null)
                                    {
                                        captionsToTranslate[i].Translations = new List<TranslatedText>();
                                    }

                                    captionsToTranslate[i].Translations.Add(new TranslatedText
                                    {
                                        Language = translations[i + categoryTranslationsNeeded + tagTranslationsNeeded].Translations.First().To,
                                        TranslatedNames = translations[i + categoryTranslationsNeeded + tagTranslationsNeeded].Translations.First().Text
                                    });
                                }
                            }
                        }
                    }

                    // Saved even when no translation was applied, so a fresh Azure analysis is
                    // stored and not requested again.
                    var metadataJson = JsonConvert.SerializeObject(result);
                    var resultMetadata = Metadata.CreateInstance(_azureImageAnalysisDefinition);
                    resultMetadata.Value = metadataJson;
                    var dbMetadata = DbMetadata.CreateMetadataInstance(resultMetadata);
                    dbMetadata.VersionId = versionId;
                    var values = new List<DbMetadata> {dbMetadata};
                    metadataRepo.SaveMetadata(values);
                    // Reached only after a successful save. The media item id is kept for the
                    // reindex step after the loop.
                    assetVersionIds.Add(versionId, mediaVersion.MediaItemId);
                }
                catch (CognitiveServicesApiException e)
                {
                    // Image-specific errors skip only this version; URL, argument and timeout
                    // errors rethrow and end up postponing the whole operation. Any other code is
                    // logged and skips only this version.
                    switch (e.Code)
                    {
                        case "InvalidImageSize":
                        case "InvalidImageFormat":
                        case "FailedToProcess":
                        case "InternalServerError":
                        default:
                            Log.Warn(string.Format("Problem with API call for asset {0}, [{1} - {2}]", versionId, e.Code,
                                e.Message), e);
                            break;
                        case "InvalidImageUrl":
                        case "BadArgument":
                        case "Timeout":
                            throw;
                    }
                }
                catch (QuasaRoCoreException e)
                {
                    // Core, Vidispine and conversion exceptions skip only this version: nothing is
                    // saved or counted and the loop moves on.
                    Log.Warn(string.Format("Core problem with asset {0}. Continuing...", versionId), e);
                }
                catch (VidispineApiException e)
                {
                    Log.Warn(string.Format("Vidispine problem for asset {0}. Continuing...", versionId), e);
                }
                catch (TemporaryConversionException e)
                {
                    // Logged only at debug level since the rendition is not ready yet; the version
                    // stays without analysis in this run.
                    Log.Debug(string.Format("Conversion is not completed yet for version {0}", versionId), e);
                }
                catch (Exception ex)
                {
                    // Any other exception, including the rethrown API errors, ends the loop; the
                    // wrapper turns it into a postponement of the whole operation.
                    Log.Error(string.Format("Error, asset {0}.", versionId), ex);
                    throw;
                }
            }

            // Caches each media item's current version id, so an item with several versions in the
            // batch is fetched only once.
            var currentVersionIds = new Dictionary<int, int?>();
            var mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();

            var currentAssetVersionIds = new List<int>();
            foreach (int versionId in assetVersionIds.Keys)
            {
                int mediaItemId = assetVersionIds[versionId];                
                int? currentVersionId;
                if (!currentVersionIds.ContainsKey(mediaItemId))
                {
                    currentVersionId = mediaItemRepository.GetMediaItem(mediaItemId, false).CurrentVersionId;
                    currentVersionIds.Add(mediaItemId, currentVersionId);
                }
                else
                {
                    currentVersionId = currentVersionIds[mediaItemId];
                }
                // Comparing an int with a null int? is false, so items without a current version
                // are not reindexed. Only a save to the current version triggers reindexing. At
                // most one version per item can be current, so each media item is added once.
                if (versionId == currentVersionId)
                {
                    currentAssetVersionIds.Add(mediaItemId);
                }
            }

            IVObjectFactory.GetInstance<ISearchService>().QueueIndexAssets(currentAssetVersionIds, 10);

            // Counts every saved version, including ones that only gained translations and are not
            // their item's current version.
            return assetVersionIds.Count;
        }

        /// <summary>
        /// A null image, or an object that is not an Image once cast, fails the check.
        /// </summary>
        private static bool VerifyImageFormat(Image image)
        {
            return image != null && SupportedImageFormats.Contains(image.ContentType);
        }

        /// <summary>
        /// Checks run in order (is an Image, supported content type, both dimensions at least
        /// MinPixelDimension), and each failure logs its own reason.
        /// </summary>
        private static bool VerifyAzureImageAnalyzerApiRequirements(Image image)
        {
            if (image == null)
            {
                Log.Info("Not an image");
                return false;
            }

            if (!VerifyImageFormat(image))
            {
                Log.Info(image.ContentType + " is not a supported format");
                return false;
            }

            if (image.Width < MinPixelDimension || image.Height < MinPixelDimension)
            {
                Log.Info($"Image is too small ({image.Width}x{image.Height})");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Deserialized from the queued operation's JSON using the property names given in the
    /// attributes.
    /// </summary>
    public class EnsureAzureImageAnalyzerArgument
    {
        [JsonProperty("versions")]
        public int[] Versions { get; set; }

        [JsonProperty("startVersionId")]
        public int StartVersionId { get; set; }

        [JsonProperty("uiLang")]
        public string UiLang { get; set; }
    }
}
