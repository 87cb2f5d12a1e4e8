/*
 * Turns stored original media into derived formats and keeps each format's content reference and
 * media information in step. CreateConvertedContentReference picks the first active converter that
 * accepts the original and records its type id on a new reference. PerformConversion later runs
 * that converter and falls back to a placeholder image when it yields nothing.
 * EnsureMediaConverter and EnsureMediaInformation fill in a missing converter id or missing media
 * information on demand, for the unpublished view or, when publish info is given, the published
 * one. Administrator methods drop converted content or media information so it can be rebuilt, and
 * other methods mark content for regeneration.
 */
namespace QuasaRo.Core.Service
{
    using QuasaRo.Common;
    using QuasaRo.Common.Data;
    using Data = QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Effects;
    using QuasaRo.Common.Lib.Reflection;
    using QuasaRo.Common.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Transactions;
    using QuasaRo.Core.Common.Services;
    using QuasaRo.Core.DataAccess;
    using QuasaRo.Core.DataAccess.Entities;
    using QuasaRo.Core.Common.DbEntities;
    using QuasaRo.Core.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Core.Common.Conversion;
    using QuasaRo.Core.Common.Logging;
    using QuasaRo.Core.Common.Exceptions;
    using QuasaRo.Core.Configuration;
    using QuasaRo.Core.Transactions;
    using QuasaRo.Core.Util;
    using QuasaRo.Common.Lib.StructureMap;
    using QuasaRo.Core.Conversion;
    using QuasaRo.Common.Lib;
    using QuasaRo.Core.Telemetry;
    using Newtonsoft.Json;

    internal class MediaConversionService : ServiceBase, IInnerMediaConversionService
    {
        /// <summary>
        /// Backing field for UnknownImage. It stays null until the placeholder image is first
        /// needed.
        /// </summary>
        private static byte[] _unknownContent;
        /// <summary>
        /// Reads the embedded placeholder image on first access and keeps it in the static field,
        /// so later placeholder conversions reuse the same bytes.
        /// </summary>
        private static byte[] UnknownImage => _unknownContent ?? (_unknownContent = ResourceUtil.GetEmbeddedBinaryData(typeof(MediaService), "Images.unknown.png"));

        public MediaConversionService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) 
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        /// <summary>
        /// Returns every content reference of the item as data objects, with published references
        /// loaded so the mapped objects can carry them.
        /// </summary>
        public virtual IList<MediaContentReference> GetMediaContentReferences(int mediaItemId)
        {
            FindMediaContentReferenceQuery query = new FindMediaContentReferenceQuery
            {
                MediaItemId = mediaItemId,
                PopulatePublishedMediaContentReferences = true
            };
            return MediaContentRepository.FindMediaContentReferences(query).Select(m => m.ToMediaContentReference()).ToList();
        }

        /// <summary>
        /// Removes converted content so it is generated again; original content is never touched. A
        /// null mediaFormats means every non-original format; an empty sequence selects nothing.
        /// </summary>
        public virtual void InvalidateConversion(int mediaItemId, IEnumerable<int> mediaFormats)
        {
            // Only administrators may discard converted content.
            ThrowUnlessRole(GlobalRoles.Administrator);
            // Zero is rejected as a missing id, reported as ArgumentNullException.
            if (mediaItemId == 0)
            {
                throw new ArgumentNullException("mediaItemId");
            }
            List<int> mediaFormatIds = null;
            if (mediaFormats != null)
            {
                // Copied into a list once so the sequence is enumerated a single time, not once
                // per reference.
                mediaFormatIds = new List<int>(mediaFormats);
            }
            
            //get all content references for the requested media item
            FindMediaContentReferenceQuery query = new FindMediaContentReferenceQuery
            {
                MediaItemId = mediaItemId
            };
            // All versions are loaded here, before the transaction opens; only the removals run
            // inside it.
            List<DbMediaContentReference> contentReferences = MediaContentRepository.FindMediaContentReferences(query);
            using (CoreTransactionScope ts = new CoreTransactionScope())
            {
                foreach (var reference in contentReferences)
                {
                    // The !All(mf != id) test is true exactly when the list contains the
                    // reference's format. With formats [3, 5], a format-5 reference makes All
                    // false, so it is removed; a format-7 reference makes All true and it is kept.
                    if (reference.MediaFormatId != MediaFormatService.OriginalFormat.Id //exclude original content
                        && (mediaFormatIds == null || !mediaFormatIds.All(mf => mf != reference.MediaFormatId))) //check if we should be regenerated this media format
                    {
                        //if so then we need to remove the content
                        MediaContentService.RemoveMediaContent(reference, r=>
                          r.MediaConverterTypeId = null //and also clear the converter that created it so we can start afresh
                          ); 
                    }
                }
                // Completed only after every selected reference has been handled, so a failure
                // part way leaves the scope uncompleted.
                ts.Complete();
            }
        }

        /// <summary>
        /// Clears stored media information on the current version's references and on their
        /// published references, so it will be computed again. Unlike InvalidateConversion, the
        /// original format is included and content is kept. A null mediaFormats means all formats.
        /// </summary>
        public virtual void ClearMediaInformation(int mediaItemId, IEnumerable<int> mediaFormats)
        {
            // Restricted to administrators, and zero is rejected as a missing id, as in
            // InvalidateConversion.
            ThrowUnlessRole(GlobalRoles.Administrator);
            if (mediaItemId == 0)
            {
                throw new ArgumentNullException("mediaItemId");
            }
            List<int> mediaFormatIds = null;
            if (mediaFormats != null)
            {
                mediaFormatIds = new List<int>(mediaFormats);
            }
            
            //get all content references for the requested media item
            FindMediaContentReferenceQuery query = new FindMediaContentReferenceQuery
            {
                MediaItemId = mediaItemId,
                PopulatePublishedMediaContentReferences = true,
                VersionFilter = VersionFilter.Current
            };
            // Published references are populated by the query so the inner loop can clear them
            // too. VersionFilter.Current limits the work to the current version.
            List<DbMediaContentReference> contentReferences = MediaContentRepository.FindMediaContentReferences(query);
            using (CoreTransactionScope ts = new CoreTransactionScope())
            {
                foreach (var reference in contentReferences)
                {
                    // Same containment test as in InvalidateConversion: a null list selects every
                    // reference and an empty list selects none.
                    if ((mediaFormatIds == null || !mediaFormatIds.All(mf => mf != reference.MediaFormatId))) 
                    {
                        //clear  media information
                        reference.MediaInformation = null;
                        // The reference and each published reference are saved separately.
                        // Clearing a field without an update would not reach the store.
                        MediaContentRepository.UpdateReference(reference);
                        foreach (DbPublishedMediaContentReference pr in reference.PublishedMediaContentReferences)
                        {
                            pr.MediaInformation = null;
                            PublishedMediaContentRepository.Update(pr);
                        }
                    }
                }
                // Completing after the loop keeps the reference updates and published updates in
                // one transaction.
                ts.Complete();
            }
        }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of the requested type does not match.
        /// Returns the first match, or null when no active converter has that type.
        /// </summary>
        public virtual IMediaConverterBase GetMediaConverter(Type type)
        {
            return ApplicationInstance.ActiveMediaConverters.Where(c => c.Instance.GetType() == type).Select(c => c.Instance).FirstOrDefault();
        }

        /// <summary>
        /// Looks up an active converter by its registered type id. Returns null when that id is not
        /// active, which EnsureMediaConverter treats as a reason to pick a converter again.
        /// </summary>
        public virtual IMediaConverterBase GetMediaConverter(int mediaConverterTypeId)
        {
            return ApplicationInstance.ActiveMediaConverters.Where(c => c.Id == mediaConverterTypeId).Select(c => c.Instance).FirstOrDefault();
        }

        /// <summary>
        /// Builds, per media version id, a list with one entry per format in context.MediaFormats,
        /// in that order. For formats [Original, Thumb, Preview] where only Thumb has a requested
        /// reference, the list is [original info, Thumb info, null]. When the configuration
        /// excludes nulls it becomes [original info, Thumb info], so positions then no longer line
        /// up with formats.
        /// </summary>
        public virtual Dictionary<int, List<Media>> GetMediaInformationDictionary(FindContext context)
            {
            IList<DbMediaItem> dbMediaItems = context.DbMediaItems;
                Dictionary<int, List<Media>> mediaInformationDict = new Dictionary<int, List<Media>>();
            // Original media information for all versions in the context, looked up by version id
            // below.
            Dictionary<int, QuasaRo.Common.Data.Media> originalMediaInformationDict = MetadataService.GetOriginalMediaInformationDictionary(context);

                CorePublishInfo corePublishInfo = context.CorePublishInfo;
            // Each item contributes its current version. A version met twice is filled only once,
            // because of the ContainsKey test.
            foreach (DbMediaVersion version in dbMediaItems.Select(m => m.MediaVersion))
                {
                    // An error for one version is logged and the loop moves on. The placeholder
                    // list, already added, keeps whatever entries were filled before the error.
                    try
                    {
                        //fill out all media information we have for all media items
                    if (!mediaInformationDict.ContainsKey(version.Id))
                    {
                        // We need a placeholder until medias are available
                        List<Media> mediaList = new List<Media>();
                        mediaInformationDict.Add(version.Id, mediaList);

                        // Indexer lookups throw KeyNotFoundException when a version is absent from
                        // these dictionaries; the outer catch logs that.
                        Data.Media originalMedia = originalMediaInformationDict[version.Id];
                        List<DbMediaContentReference> requestedReferences = context.RequestedMediaContentReferences[version.Id];

                        foreach (MediaFormatBase format in context.MediaFormats)
                        {
                            // The original format always uses the analysed original information
                            // rather than a content reference.
                            if (MediaFormatService.OriginalFormat.Id == format.Id)
                            {
                                mediaList.Add(originalMedia);
                                continue;
                            }
                            
                        var contextMediacontentReference = requestedReferences.FirstOrDefault(m => m.MediaFormatId == format.Id);
                        
                            if (contextMediacontentReference != null)
                            {
                                try
                                {
                                    // Missing information is only generated once the version has
                                    // both its original content stored and its metadata analysed,
                                    // the precondition that EnsureMediaInformation also enforces.
                                    if ((contextMediacontentReference.MediaVersion.State & (MediaItemStates.OriginalContentStored | MediaItemStates.MetadataAnalyzed)) == (MediaItemStates.OriginalContentStored | MediaItemStates.MetadataAnalyzed))
                                    {
                                        EnsureMediaInformation(contextMediacontentReference, format, originalMedia, corePublishInfo);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure to generate information is only logged. An entry
                                    // is still built for this format from whatever the reference
                                    // holds.
                                    Log.Error("Error ensuring MediaInformation. ", ex);
                                }
                                Data.Media mediaInformation = MediaContentService.CreateMediaInformation(contextMediacontentReference, format, context);
                                mediaList.Add(mediaInformation);

                                continue;
                                }

                            // Formats with no requested reference get a null entry unless the
                            // configuration excludes them.
                            if (!CoreConfigurationSection.Instance.ExcludeNullMediaConversionsInMediaQueries)
                            {
                                mediaList.Add(null);
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Unable to add info for media version {version.Id}", ex);
                    }
                }

                return mediaInformationDict;
            }

        /// <summary>
        /// Makes sure the reference carries media information, generating it when missing. A null
        /// publishInfo works on Media and persists through UpdateReference. Otherwise it works on
        /// PublishedMedia and stores it through StorePublishedMediaInformation. Throws if the
        /// information is still missing afterwards.
        /// </summary>
        public virtual void EnsureMediaInformation(DbMediaContentReference mediaContentReference, MediaFormatBase format, Data.Media originalMediaInformation, CorePublishInfo publishInfo)
        {
            // Both state flags must be set, because converted information is derived from the
            // analysed, stored original.
            if ((mediaContentReference.MediaVersion.State & (MediaItemStates.OriginalContentStored | MediaItemStates.MetadataAnalyzed)) != (MediaItemStates.OriginalContentStored | MediaItemStates.MetadataAnalyzed))
            {
                throw new ArgumentException("Cannot Ensure media info on a version that is not analyzed and stored");
            }
            if (publishInfo == null)
            {
                if (mediaContentReference.Media == null)
                {
                    // No original reference is passed, so EnsureMediaConverter loads it if it has
                    // to choose a converter. It may also set the reference's converter type id,
                    // which the UpdateReference below then saves.
                    IMediaConverterBase converter = EnsureMediaConverter(mediaContentReference, null, format);
                    MediaContentService.PopulateConvertedMediaInformation(mediaContentReference, originalMediaInformation, converter, format, publishInfo);
                    MediaContentRepository.UpdateReference(mediaContentReference);
                }
                // Checked again after population, so a converter that produced nothing is reported
                // instead of returning silently.
                if (mediaContentReference.Media == null)
                {
                    throw new ApplicationException("Couldn't populate media information for MediaContentReference " + mediaContentReference.MediaContentReferenceId);
                }
            }
            else
            {
                if (mediaContentReference.PublishedMedia == null)
                {
                    // Same converter resolution as the unpublished branch, but the result is
                    // stored as published media information for this publish info.
                    IMediaConverterBase converter = EnsureMediaConverter(mediaContentReference, null, format);
                    MediaContentService.PopulateConvertedMediaInformation(mediaContentReference, originalMediaInformation, converter, format, publishInfo);
                    MediaContentService.StorePublishedMediaInformation(mediaContentReference, publishInfo);
                }
                if (mediaContentReference.PublishedMedia == null)
                {
                    throw new ApplicationException(string.Format("Couldn't populate published media information for MediaContentReference {0} and publishInfo {1}", mediaContentReference.MediaContentReferenceId, publishInfo));
                }
            }
        }

        /// <summary>
        /// Resolves the converter for a reference. It uses the stored converter type id when that
        /// converter is still active. Otherwise it picks the first active converter that can
        /// convert the original and writes its id onto the reference in memory; saving it is left
        /// to the caller.
        /// </summary>
        internal virtual IMediaConverterBase EnsureMediaConverter(DbMediaContentReference mediaContentReference, DbMediaContentReference originalMediaReference, MediaFormatBase format)
        {
            IMediaConverterBase converter = null;
            if (mediaContentReference.MediaConverterTypeId.HasValue)
            {
                converter = MediaConversionService.GetMediaConverter(mediaContentReference.MediaConverterTypeId.Value);
            }
            if (!mediaContentReference.MediaConverterTypeId.HasValue || converter == null)
            {
                if (originalMediaReference == null)
                {
                    // The original reference is loaded only when the caller did not supply one,
                    // because CanConvert decides from the original content.
                    originalMediaReference = MediaContentRepository.GetMediaContentReferenceRaw(mediaContentReference.VersionId, MediaFormatService.OriginalFormat.Id);
                }
                var activator = FindMediaConverter(originalMediaReference, format);
                // Throws when no converter accepts the original for this format, so callers never
                // receive a null converter.
                if (activator?.Instance == null)
                {
                    throw new ApplicationException("Cannot find a suitable MediaConverter for MediaContentReference " + mediaContentReference.MediaContentReferenceId + ".");
                }
                mediaContentReference.MediaConverterTypeId = activator.Id;
                converter = activator.Instance;
            }
            return converter;
        }

        /// <summary>
        /// Converts the original's content into the target reference's format and returns content
        /// stamped with the target's version, reference and format ids. Two exception types pass
        /// through unchanged; any other converter failure is wrapped in QuasaRoConversionException.
        /// A null conversion result produces a placeholder instead.
        /// </summary>
        public virtual MediaContent PerformConversion(DbMediaContentReference originalReference, DbMediaContentReference targetReference)
        {
            // The measure event records the format, version and converter as properties and
            // elapsed times at the marked steps.
            using (var ts = Track.StartMeasureEvent("PerformConversion"))
            {
                if (originalReference == null) 
                {
                    throw new ArgumentNullException("originalReference");
                }
                if (targetReference == null)
                {
                    throw new ArgumentNullException("targetReference");
                }

                ts.Properties["FormatId"] = targetReference.MediaFormatId.ToString();
                ts.Properties["VersionId"] = targetReference.VersionId.ToString();

                Log.Debug("PerformConversion: originalReference.MediaContentReferenceId= " + originalReference.MediaContentReferenceId + ", targetReference.MediaContentReferenceId = " + targetReference.MediaContentReferenceId);
                //Find target format
                MediaFormatBase format = MediaFormatService.GetById(targetReference.MediaFormatId);
                if (format == null)
                {
                    throw new QuasaRoException(string.Format("Cannot find format with id {0}", targetReference.MediaFormatId));
                }

                // Passing the original reference avoids reloading it if a converter has to be
                // chosen. A newly chosen converter id is saved only if the content type is
                // corrected below.
                IMediaConverterBase converter = EnsureMediaConverter(targetReference, originalReference, format);

                ts.Properties["Converter"] = converter.GetType().Name;

                ts.AddElapsedMetric("Converter found");

                //find area of interest
                AreaOfInterest areaOfInterest = GetAreaOfInterest(originalReference.VersionId);

                //If metadata export effect find the user metadata
                ExportMetadataInfo exportMetadata = null;
                // User metadata is collected only for formats carrying an export-metadata effect;
                // otherwise null is passed to the converter.
                var exportEffect = format.GetEffect<ExportMetadataEffect>();
                if (exportEffect != null)
                    exportMetadata = CollectUserMetadata(exportEffect, originalReference);
                
                MediaContent mc;
                try
                {
                    mc = converter.Convert(originalReference, format, areaOfInterest, exportMetadata);
                    ts.AddElapsedMetric("Content converted");
                }
                catch (ContentNotFoundException)
                {
                    // Missing content is rethrown unwrapped so callers can tell it apart from a
                    // conversion failure.
                    throw;
                }
                catch (TemporaryConversionException tce)
                {
                    // Temporary failures are logged and rethrown unwrapped so they are not turned
                    // into a permanent conversion error.
                    Log.Debug("TemporaryConversionException source:" + originalReference.MediaContentReferenceId + " target:" + targetReference.MediaContentReferenceId, tce);
                    throw;
                }
                catch (Exception ex)
                {
                    throw new QuasaRoConversionException(string.Format(
                        "Failed to convert content. VersionId: {0} source: {1} target: {2}",
                        originalReference.VersionId, originalReference.MediaContentReferenceId,
                        targetReference.MediaContentReferenceId), ex);
                }

                // A converter that returns null yields generated placeholder content built from
                // the unknown image. This path returns early and skips the content-type correction
                // below.
                if (mc == null)
                {
                    Log.Debug("Unknown Content!");
                    var transformableFormat = format as TransformableFormat;
                    // Formats that are not transformable get a default 256 by 256 image format, so
                    // the placeholder still has a size.
                    if (transformableFormat == null)
                    {
                        transformableFormat = new ImageFormat()
                        {
                            Width = 256,
                            Height = 256
                        };
                        Log.Debug("Conversion is not a TransformableFormat, using default conversion");
                    }
                    var bmc = ConversionUtil.GeneratNonConvertibleContent(transformableFormat, originalReference.Name, UnknownImage);
                    bmc.VersionId = targetReference.VersionId;
                    bmc.MediaContentReferenceId = targetReference.MediaContentReferenceId;
                    bmc.MediaFormatId = targetReference.MediaFormatId;
                    return bmc;
                }

                //Check for which ones that end up with the incorrect type
                var outPutType = format.CalculateOutputType();
                // Only generic and AI output formats may come back with a different content type
                // than predicted. In that case the reference adopts the returned type, and its
                // name keeps its base and takes the extension for that type's output type, or the
                // Bmp extension when none maps.
                if ((outPutType == MediaFormatOutputTypes.Generic || outPutType == MediaFormatOutputTypes.Ai) &&
                    (targetReference.ContentType != mc.ContentType))
                {
                    targetReference.ContentType = mc.ContentType;
                    var contentTypeMediaFormatOutputType = MediaFormatExtensions.GetOutputType(mc.ContentType) ??
                                                           MediaFormatOutputTypes.Bmp;
                    targetReference.Name = mc.Name = MediaNameUtil.GetMediaNameWithoutExtension(targetReference.Name) +
                                                     MediaNameUtil.GetExtension(null, contentTypeMediaFormatOutputType);
                    // Saved here because the reference's content type and name changed.
                    MediaContentRepository.UpdateReference(targetReference);
                }

                // if we have no name we set the name of the target reference
                if (string.IsNullOrEmpty(mc.Name))
                {
                    mc.Name = targetReference.Name;
                }

                // These ids always come from the target reference, whatever the converter set.
                mc.VersionId = targetReference.VersionId;
                mc.MediaContentReferenceId = targetReference.MediaContentReferenceId;
                mc.MediaFormatId = targetReference.MediaFormatId;

                Log.Debug(string.Format("Leaving PerformConversion: {0},{1},{2}", mc.VersionId,
                    mc.MediaContentReferenceId, mc.MediaFormatId));

                return mc;
            }
        }

        /// <summary>
        /// Gathers what an export-metadata effect needs: the item id, vault label, version creation
        /// time, name, categories, and the non-empty user metadata plus tags and description.
        /// </summary>
        private ExportMetadataInfo CollectUserMetadata(ExportMetadataEffect effect,
            DbMediaContentReference original)
        {
            IMetadataDefinitionCache cache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();

            var mddUserList = MetadataDefinitionRepository.GetByMetadataDefinitionType(MetadataDefinitionTypes.User);

            // Tags and description are not user-type definitions, so they get their own dictionary
            // keyed by definition id for CreateMetadata.
            Dictionary<int, DbMetadataDefinition> otherMdds = new Dictionary<int, DbMetadataDefinition>()
            {
                {cache.Tags.MetadataDefinitionId, cache.Tags},
                {cache.Description.MetadataDefinitionId, cache.Description}
            };

            var originalMediaItem = MediaItemRepository.Find(new FindDbMediaItemQuery
            {
                VersionId = new List<int> {original.VersionId},
                PopulateCategories = true
            }).FirstOrDefault();
            // The item is required because its id, vault and creation time are exported.
            if (originalMediaItem == null)
                throw new QuasaRoCoreException("Cannot find Media Item with version id " + original.VersionId);
            
            // The label is "Unknown vault" when the item has no vault or the vault is not found.
            // Otherwise it is the name, with the description in brackets when present: vault
            // "Main" with description "Press" gives "Main [Press]".
            string vaultName = "Unknown vault";
            if (originalMediaItem.VaultId.HasValue)
            {
                var originalMediaVault = ApplicationInstance.GetVault(originalMediaItem.VaultId.Value, false, false);
                if (originalMediaVault != null)
                {
                    vaultName = originalMediaVault.Name;
                    if (!string.IsNullOrEmpty(originalMediaVault.Description))
                    {
                        vaultName = vaultName + " [" + originalMediaVault.Description + "]";
                    }
                }
            }
            // Stays null when the item's categories are null.
            List<string> categories = originalMediaItem.Categories?.Select(c => c.Name).ToList();

            // User metadata whose value is null or has an empty string form is skipped.
            var metadataList = MetadataRepository.GetByMetadataType(original.VersionId, MetadataDefinitionTypes.User)
                .Where(md => !string.IsNullOrEmpty(md.Value?.ToString())).Select(dbMd =>
                    // Convert to data objects
                    CreateMetadata(dbMd, mddUserList)
                ).ToList();
                    if (otherMdds.Count > 0)
                    {
                foreach (DbMetadataDefinition mdd in otherMdds.Values)
                {
                    // Tags and description are read one definition at a time and added whenever a
                    // row exists, with no empty-value filter.
                    var md = MetadataRepository.Get(original.VersionId, mdd.MetadataDefinitionId);
                    if (md != null)
                        metadataList.Add(CreateMetadata(md, otherMdds));
                }
            }

            return new ExportMetadataInfo()
            {
                ExportType = effect.ExportMetadataType,
                MediaItemId = originalMediaItem.MediaItemId,
                VaultName = vaultName,
                DateAdded = originalMediaItem.MediaVersion.Created.ToBinary(),
                Name = original.Name,
                Metadata = metadataList,
                Categories = categories
            };
        }

        /// <summary>
        /// Builds a data metadata object from the definition keyed by the row's definition id. A
        /// definition missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        private Data.Metadata CreateMetadata(DbMetadata dbMetadata,
            IDictionary<int, DbMetadataDefinition> dictMdd)
        {
            var md = Data.Metadata.CreateInstance(dictMdd[dbMetadata.MetadataDefinitionId].ToMetadataDefinition());
            md.Value = dbMetadata.Value;
            return md;
        }

        /// <summary>
        /// Returns null when the version has no long-string area-of-interest metadata or its text
        /// is empty. Otherwise the text is deserialized from JSON.
        /// </summary>
        private AreaOfInterest GetAreaOfInterest(int versionId)
        {
            DbMetadataLongString aoiValue = MetadataService.GetMetadata(versionId, MetadataDefinitionCache.AreaOfInterest.MetadataDefinitionId) as DbMetadataLongString;
            if (aoiValue == null || string.IsNullOrEmpty(aoiValue.LongStringValue))
                return null;
            return JsonConvert.DeserializeObject<AreaOfInterest>(aoiValue.LongStringValue);
        }

        public virtual DbMediaConverterType GetMediaConverterType(string mediaConverterType)
        {
            return MediaConversionRepository.GetMediaConverterType(mediaConverterType);
        }

        /// <summary>
        /// Stores the converter type, then notifies the cache event hub with its id so cached
        /// converter data can react to the new type.
        /// </summary>
        public virtual void RegisterMediaConverterType(DbMediaConverterType mediaConverterType)
        {
            MediaConversionRepository.RegisterMediaConverterType(mediaConverterType);
            DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.MediaConverterCreated, mediaConverterType.MediaConverterTypeId);
        }

        /// <summary>
        /// Resolves the publish info from the identifier and delegates to the overload taking
        /// CorePublishInfo, using the item's media version.
        /// </summary>
        public virtual DbMediaContentReference CreateConvertedContentReference(DbMediaItem mediaItem, MediaFormatBase format, DbMediaContentReference originalReference, string publishIdentifier)
        {
            return CreateConvertedContentReference(mediaItem.MediaVersion, format, originalReference, ApplicationInstance.GetCorePublishInfo(publishIdentifier));
        }

        /// <summary>
        /// Same as the previous overload but starts from a version directly.
        /// </summary>
        public virtual DbMediaContentReference CreateConvertedContentReference(DbMediaVersion version, MediaFormatBase format, DbMediaContentReference originalReference, string publishIdentifier)
        {
            return CreateConvertedContentReference(version, format, originalReference, ApplicationInstance.GetCorePublishInfo(publishIdentifier));
        }

        /// <summary>
        /// Creates and stores a reference for a converted format, with its converter type id,
        /// expected content type, name and, when possible, media information. When publish info is
        /// given, it also creates a published reference. Returns null when no converter accepts the
        /// original, or when creation fails with anything but ItemAlreadyCreatedException.
        /// </summary>
        public virtual DbMediaContentReference CreateConvertedContentReference(DbMediaVersion mediaVersion, MediaFormatBase format, DbMediaContentReference originalReference, CorePublishInfo publishInfo)
        {
            if (mediaVersion == null)
            {
                throw new ArgumentNullException("mediaVersion");
            }
            if (originalReference == null)
            {
                throw new ArgumentNullException("originalReference");
            }
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            // Format id 0 and the original format are rejected; original references are created
            // elsewhere.
            if (format.Id == 0 || format.Id == MediaFormatService.OriginalFormat.Id)
            {
                throw new ApplicationException("Cannot use this method to create original content reference, use CreateOriginalContentReference instead");
            }

            //find suitable converter
            var activator = FindMediaConverter(originalReference, format);
            // No suitable converter is only a warning; callers must handle the null result.
            if (activator == null)
            {
                Log.Warn(string.Format("Failed to find a suitable converter who could create a conversion for media version {0}({1},{2}) to format {3} ({4})", originalReference.VersionId, originalReference.Name, originalReference.ContentType, format.Id, format.GetType().Name));
                return null;
            }

            IMediaConverterBase converter = activator.Instance;
            //create reference
            int mediaConverterTypeId = activator.Id;
            
            DbMediaContentReference mc = new DbMediaContentReference(mediaVersion, format.Id) { MediaConverterTypeId = mediaConverterTypeId };
            // The converter interfaces are tried in order IMediaConverter, IMediaConverter2,
            // IMediaConverter3. A converter implementing several ends with the values of the last
            // one, because each block overwrites content type and name.
            var newInterface = converter as IMediaConverter; // Support the old way of generating mediaContentType
            if (newInterface != null)
            {

                //calculate content type of future converted media
                DbMediaItem mediaItem = new DbMediaItem
                {
                    MediaVersion = new DbMediaVersion { Name = originalReference.Name },
                };
                mc.ContentType = newInterface.CalculateContentType(mediaItem, format);

                //calculate media name of future converted media
                mc.Name = newInterface.CalculateMediaName(mediaItem, format);
            }

            var enhancedInterface = converter as IMediaConverter2;
            if (enhancedInterface != null)
            {
                mc.ContentType = enhancedInterface.CalculateContentType(originalReference, format);

                //calculate media name of future converted media
                mc.Name = enhancedInterface.CalculateMediaName(originalReference, format);
            }


            var newestInterface = converter as IMediaConverter3;
            if (newestInterface != null)
            {
                mc.ContentType = newestInterface.CalculateContentType(originalReference, format);

                //calculate media name of future converted media
                mc.Name = newestInterface.CalculateMediaName(originalReference, format, mc.ContentType);
            }
            
            try
            {
                // When publishing, published original information is preferred, falling back to
                // the unpublished information.
                Data.Media mediaInformation = publishInfo != null ? (originalReference.PublishedMedia ?? originalReference.Media) : originalReference.Media;
                if (mediaInformation != null)
                    {
                        // Information is populated only for versions whose content is stored and
                        // analysed. Otherwise the reference is created without it and can be
                        // filled later by EnsureMediaInformation.
                        if ((mediaVersion.State & (MediaItemStates.MetadataAnalyzed | MediaItemStates.OriginalContentStored)) == (MediaItemStates.MetadataAnalyzed | MediaItemStates.OriginalContentStored))
                        {
                        MediaContentService.PopulateConvertedMediaInformation(mc, mediaInformation, converter, format, publishInfo);
                    }
                }

                MediaContentRepository.Create(mc);
                if (publishInfo != null)
                {
                    // The published reference carries the published media information that
                    // PopulateConvertedMediaInformation may have set on the new reference.
                    DbPublishedMediaContentReference published = new DbPublishedMediaContentReference(mc, publishInfo.PublishingSourceId, publishInfo.PublishDetails)
                    {
                        Media = mc.PublishedMedia
                    };
                    if (PublishedMediaContentRepository.Create(published))
                    {
                        // The item is queued for search indexing only when the published reference
                        // was actually created.
                        SearchService.QueueIndexAssets(new[] { mediaVersion.MediaItemId }, 5);
                    }
                    // The published id is copied back regardless of the Create result.
                    mc.PublishedMediaContentReferenceId = published.PublishedMediaContentReferenceId;
                }
            }
            catch (ItemAlreadyCreatedException)
            {
                // Rethrown so callers see duplicate creation instead of a null result.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"Couldn't create reference for media item {mediaVersion.Id} for format {format.Id}. {ex.Message}", ex);
                return null;
            }
            return mc;
        }

        /// <summary>
        /// Returns the first active converter whose CanConvert accepts the original and format, so
        /// the order of ActiveMediaConverters decides which converter wins. Returns null if none
        /// accepts.
        /// </summary>
        internal virtual CorePluginInfo<IMediaConverterBase> FindMediaConverter(DbMediaContentReference originalReference, MediaFormatBase format)
        {
            foreach (var converterInfo in ApplicationInstance.ActiveMediaConverters)
            {
                if (converterInfo.Instance.CanConvert(originalReference, format))
                {
                    return converterInfo;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Verifies that the converter id belongs to an active converter, then has the repository
        /// mark content for the given original content type. It passes the original format id and
        /// that converter id and returns the repository's count.
        /// </summary>
        public virtual int MarkContentForRegenerate(string originalContentType, int acceptableConverterTypeId)
        {
            var converter = ApplicationInstance.ActiveMediaConverters.FirstOrDefault(c => c.Id == acceptableConverterTypeId);
            if (converter == null)
                throw new ArgumentException($"The system has no converter with id {acceptableConverterTypeId}", nameof(acceptableConverterTypeId));

            return MediaConversionRepository.MarkContentForRegenerate(originalContentType,
                this.ApplicationInstance.OriginalFormat.Id, converter.Id);
        }


        /// <summary>
        /// Verifies that the storage exists, then marks content in that storage through the
        /// repository. It passes the original format id and a null converter id and returns the
        /// repository's count.
        /// </summary>
        public virtual int MarkContentInStorageForRegenerate(int storageId)
        {
            var storage = ApplicationInstance.GetStorage(storageId);
            if (storage == null)
                throw new ArgumentException($"The system has no storage with id {storageId}", nameof(storageId));

            return MediaConversionRepository.MarkContentInStorageForRegenerate(storageId, this.ApplicationInstance.OriginalFormat.Id, null);
        }

    }
}
