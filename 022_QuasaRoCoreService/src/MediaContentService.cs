using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Properties;
using QuasaRo.Core.Service.Util;
using Media = QuasaRo.Common.Data.Media;
using MediaUrlUtil = QuasaRo.Core.Util.MediaUrlUtil;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The content of media versions: the original content reference points at an upload until
    /// StoreMediaJob has analysed it and stored it in a media storage; converted references are
    /// created on demand, converted when first read and stored like the original.
    /// </summary>
    internal class MediaContentService : ServiceBase, IInnerMediaContentService
    {
        public MediaContentService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        private int OriginalFormatId
        {
            get { return MediaFormatService.OriginalFormat.Id; }
        }

        #region Upload and store

        public virtual MediaItem StoreContentInVault(string uploadFileId, string filename, string contentType, int vaultId)
        {
            ThrowUnlessVaultRole(vaultId, VaultRoles.Contribute);
            // The upload is checked before the item is made, so a missing upload leaves no item behind.
            ThrowUnlessUploadExists(new UploadContentId(uploadFileId));

            var version = CreateVersion(filename);
            var mediaItem = new DbMediaItem
            {
                VaultId = vaultId,
                MediaVersion = version
            };
            MediaItemRepository.Create(mediaItem);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaItemCreated, mediaItem.MediaItemId);

            CreateOriginalContentReference(version, uploadFileId, filename, contentType);

            return MediaItemRepository.GetMediaItem(mediaItem.MediaItemId).ToMediaItem(true);
        }

        public virtual MediaVersion StoreContentAsNewVersion(string uploadFileId, string filename, string contentType, int mediaItemId)
        {
            var mediaItem = MediaItemRepository.GetMediaItem(mediaItemId);
            if (mediaItem == null || mediaItem.Deleted)
            {
                throw new QuasaRoCoreException("Cannot find media item with id " + mediaItemId);
            }
            ThrowUnlessVaultRole(mediaItem.VaultId.GetValueOrDefault(), VaultRoles.Contribute);

            var version = CreateVersion(filename);
            version.MediaItemId = mediaItemId;
            MediaVersionRepository.Create(version);

            CreateOriginalContentReference(version, uploadFileId, filename, contentType);

            // The new version becomes the current one of the item.
            mediaItem.CurrentVersionId = version.Id;
            mediaItem.MediaVersion = null;
            MediaItemRepository.Update(mediaItem);

            return MediaVersionRepository.Get(version.Id, false).ToMediaVersion();
        }

        private DbMediaVersion CreateVersion(string filename)
        {
            return new DbMediaVersion
            {
                Name = filename,
                Created = DateTime.UtcNow,
                CreatedBy = CurrentUser?.Username,
                State = MediaItemStates.CreatedInCore
            };
        }

        /// <summary>
        /// The original reference of an uploaded file keeps the upload id as its storage value
        /// and has no storage yet; StoreMediaJob analyses and stores it.
        /// </summary>
        private DbMediaContentReference CreateOriginalContentReference(DbMediaVersion version, string uploadFileId, string filename, string contentType)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException(Resources.MediaContentService_CreateOriginalContentReference_MediaContent_must_contain_a_name, "filename");
            }
            var uploadContentId = new UploadContentId(uploadFileId);
            var uploads = ThrowUnlessUploadExists(uploadContentId);

            var reference = new DbMediaContentReference
            {
                VersionId = version.Id,
                MediaFormatId = OriginalFormatId,
                Name = filename,
                ContentType = string.IsNullOrEmpty(contentType) ? LookupContentType(Path.GetExtension(filename)) : contentType,
                MediaStorageValue = uploadContentId.ToString(),
                DateModified = DateTime.UtcNow,
                ETag = Guid.NewGuid().ToString("N")
            };
            MediaContentRepository.Create(reference);
            uploads.UploadRegisteredAsMediaContent(uploadContentId, reference.MediaContentReferenceId);
            return reference;
        }

        private static IUpload ThrowUnlessUploadExists(UploadContentId uploadContentId)
        {
            var uploads = IVObjectFactory.GetInstance<IUpload>();
            if (!uploads.Exists(uploadContentId))
            {
                throw new FileNotFoundException("Could not find uploaded file with id " + uploadContentId);
            }
            return uploads;
        }

        public virtual void AnalyzeAndUpdateUploadedMedia(DbMediaContentReference mcRef, IUpload upload, UploadContentId uploadContentId, BinaryHttpMediaContent cont)
        {
            if (mcRef == null)
            {
                throw new ArgumentNullException("mcRef");
            }
            var version = mcRef.MediaVersion ?? MediaVersionRepository.Get(mcRef.VersionId, false);
            cont.MediaContentReferenceId = mcRef.MediaContentReferenceId;
            cont.VersionId = mcRef.VersionId;
            cont.MediaFormatId = mcRef.MediaFormatId;
            cont.Name = cont.Name ?? mcRef.Name;
            cont.ContentType = cont.ContentType ?? mcRef.ContentType;
            using (cont.ContentSource = upload.Read(uploadContentId, mcRef.MediaContentReferenceId, null, MediaContentRequestFormat.All))
            {
                MetadataService.AnalyzeAndSaveMetadata(version, cont);
            }
            cont.ContentSource = null;

            // The media information is generated again from the analysed metadata when it is
            // next asked for.
            mcRef.Media = null;
            MediaContentRepository.UpdateReference(mcRef);
            MediaVersionService.AddState(version.Id, MediaItemStates.MetadataAnalyzed);
        }

        public virtual void StoreContent(DbMediaContentReference reference, MediaContent content)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            // The first active storage that accepts the content stores it, so the order of the
            // active storages sets priority.
            var storage = ApplicationInstance.ActiveMediaStorages.FirstOrDefault(s => s.Instance != null && s.Instance.CanStoreMedia(content));
            if (storage == null)
            {
                throw new QuasaRoCoreException("No active media storage can store the content of " + reference.MediaContentReferenceId);
            }
            content.MediaContentReferenceId = reference.MediaContentReferenceId;
            content.VersionId = reference.VersionId;
            content.MediaFormatId = reference.MediaFormatId;
            content.Name = content.Name ?? reference.Name;
            content.ContentType = content.ContentType ?? reference.ContentType;
            content.MediaStorageTypeId = storage.Id;

            storage.Instance.StoreMedia(content);

            reference.MediaStorageTypeId = storage.Id;
            reference.MediaStorageId = content.MediaStorageId;
            reference.MediaStorageValue = content.MediaStorageValue;
            reference.ContentType = content.ContentType;
            reference.DateModified = DateTime.UtcNow;
            reference.ETag = Guid.NewGuid().ToString("N");
            MediaContentRepository.UpdateReference(reference);
        }

        public virtual void UpdateStoredContent(MediaContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            var reference = MediaContentRepository.GetMediaContentReference(content.MediaContentReferenceId);
            if (reference == null)
            {
                throw new ContentNotFoundException("Cannot find media content reference " + content.MediaContentReferenceId);
            }
            var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId);
            if (storage == null)
            {
                // Content that has no storage yet is stored like new content.
                StoreContent(reference, content);
                return;
            }
            // the storage has stored it and reports where (e.g. the video server's item id once its import ran)
            content.MediaStorageTypeId = reference.MediaStorageTypeId;
            content.MediaStorageId = reference.MediaStorageId;
            MediaContentRepository.UpdateReference(reference.MediaContentReferenceId, r =>
            {
                r.MediaStorageValue = content.MediaStorageValue;
                r.MediaStorageId = content.MediaStorageId;
                r.ContentType = content.ContentType ?? r.ContentType;
                r.DateModified = DateTime.UtcNow;
                r.ETag = Guid.NewGuid().ToString("N");
            });
        }

        #endregion

        #region References

        [Obsolete("Use GetOrCreateMediaContentReference(int mediaItemId,int mediaFormatId,string publishIdentifier) instead.")]
        public virtual DbMediaContentReference GetOrCreateMediaContentReference(int mediaItemId, int mediaFormatId)
        {
            return GetOrCreateMediaContentReference(mediaItemId, mediaFormatId, (string)null);
        }

        [Obsolete("Use GetOrCreateMediaVersionContentReference instead")]
        public virtual DbMediaContentReference GetOrCreateMediaContentReference(int mediaItemId, int mediaFormatId, string publishIdentifier)
        {
            var mediaItem = MediaItemRepository.GetMediaItem(mediaItemId);
            if (mediaItem?.CurrentVersionId == null)
            {
                throw new QuasaRoCoreException("Cannot find media item with id " + mediaItemId);
            }
            return GetOrCreateMediaVersionContentReference(mediaItem.CurrentVersionId.Value, mediaFormatId, ApplicationInstance.GetCorePublishInfo(publishIdentifier));
        }

        [Obsolete("Use DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, PublishInfo publishInfo) instead")]
        public virtual DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, string publishIdentifier)
        {
            return GetOrCreateMediaVersionContentReference(versionId, mediaFormatId, ApplicationInstance.GetCorePublishInfo(publishIdentifier));
        }

        [Obsolete("Use GetOrCreateMediaVersionContentReference(int, int, CorePublishInfo) instead")]
        public virtual DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, PublishInfo publishInfo)
        {
            return GetOrCreateMediaVersionContentReference(versionId, mediaFormatId, publishInfo == null ? null : ApplicationInstance.GetCorePublishInfo(publishInfo));
        }

        public virtual DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId)
        {
            return GetOrCreateMediaVersionContentReference(versionId, mediaFormatId, (CorePublishInfo)null);
        }

        public virtual DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, CorePublishInfo publishInfo)
        {
            var reference = MediaContentRepository.GetMediaContentReference(versionId, mediaFormatId, publishInfo);
            if (reference == null)
            {
                if (mediaFormatId == OriginalFormatId)
                {
                    throw new ContentNotFoundException("Cannot find the original content of media version " + versionId);
                }
                var version = MediaVersionRepository.Get(versionId, true);
                if (version == null)
                {
                    throw new QuasaRoCoreException("Cannot find media version " + versionId);
                }
                var format = MediaFormatService.GetById(mediaFormatId);
                if (format == null)
                {
                    throw new QuasaRoCoreException("Cannot find media format " + mediaFormatId);
                }
                var original = GetOriginalMediaContentReference(versionId);
                // the rendition's media information is made from the original's, once the version is analysed and stored
                // (not while a generator makes the original's: the renditions it makes for it, e.g. a video's poster, go without)
                if (_generatingOriginalInformation == 0 && (version.State & MediaItemStates.AnalyzedAndStored) == MediaItemStates.AnalyzedAndStored)
                {
                    MetadataService.EnsureMediaInformationInOriginalMediaContentReference(original, (CorePublishInfo)null);
                }
                // Creates the reference and, with publish info, its published reference.
                reference = MediaConversionService.CreateConvertedContentReference(version, format, original, publishInfo);
                if (reference == null)
                {
                    return null;
                }
                reference.MediaVersion = version;
                return reference;
            }

            if (publishInfo != null && reference.PublishedMediaContentReferenceId == null)
            {
                StorePublishedMediaInformation(reference, publishInfo);
            }
            if (reference.MediaVersion == null)
            {
                reference.MediaVersion = MediaVersionRepository.Get(versionId, true);
            }
            return reference;
        }

        public virtual DbMediaContentReference GetMediaVersionContentReference(int versionId, int mediaFormatId, CorePublishInfo publishInfo)
        {
            return MediaContentRepository.GetMediaContentReference(versionId, mediaFormatId, publishInfo);
        }

        public virtual Dictionary<int, List<DbMediaContentReference>> GetOrCreateMediaContentReferenceDictionary(IList<DbMediaVersion> mediaVersions, IEnumerable<MediaFormatBase> mediaFormats, CorePublishInfo publishInfo, bool ignorePublishInfoForOriginal)
        {
            var formats = mediaFormats.ToList();
            var existing = MediaContentRepository.GetMediaContentReferenceDictionary(mediaVersions.Select(v => v.Id), formats.Select(f => f.Id));
            var result = new Dictionary<int, List<DbMediaContentReference>>();
            foreach (var version in mediaVersions)
            {
                List<DbMediaContentReference> references;
                existing.TryGetValue(version.Id, out references);
                var list = new List<DbMediaContentReference>();
                foreach (var format in formats)
                {
                    var isOriginal = format.Id == OriginalFormatId;
                    var formatPublishInfo = isOriginal && ignorePublishInfoForOriginal ? null : publishInfo;
                    var reference = references?.FirstOrDefault(r => r.MediaFormatId == format.Id);
                    if (reference == null || formatPublishInfo != null)
                    {
                        reference = isOriginal && reference == null
                            ? null
                            : GetOrCreateMediaVersionContentReference(version.Id, format.Id, formatPublishInfo);
                    }
                    if (reference != null)
                    {
                        reference.MediaVersion = version;
                        list.Add(reference);
                    }
                }
                result.Add(version.Id, list);
            }
            return result;
        }

        public virtual DbMediaContentReference GetOriginalMediaContentReference(int versionId)
        {
            var reference = MediaContentRepository.GetMediaContentReference(versionId, OriginalFormatId, (CorePublishInfo)null);
            if (reference == null)
            {
                throw new ContentNotFoundException("Cannot find the original content of media version " + versionId);
            }
            return reference;
        }

        public virtual DbMediaContentReference GetDbMediaContentReference(string mediaContentReferenceId)
        {
            return MediaContentRepository.GetMediaContentReference(mediaContentReferenceId);
        }

        public virtual DbPublishedMediaContentReference GetDbPublishedMediaContentReference(string publishedMediaContentReferenceId)
        {
            return PublishedMediaContentRepository.GetPublishedMediaContentReference(publishedMediaContentReferenceId);
        }

        public virtual List<DbMediaContentReference> FindMediaContentReferences(FindMediaContentReferenceQuery query)
        {
            return MediaContentRepository.FindMediaContentReferences(query);
        }

        public virtual void Create(DbMediaContentReference mcRef)
        {
            MediaContentRepository.Create(mcRef);
        }

        public virtual void UpdateReference(DbMediaContentReference reference)
        {
            MediaContentRepository.UpdateReference(reference);
        }

        [Obsolete("This method will be removed in next major version, Use IMediaVersionRepository.FindByState instead.")]
        public virtual List<DbMediaContentReference> GetOriginalMediaContentReferencesNotAssignedToStore()
        {
            return MediaContentRepository.GetMediaContentReferencesNotAssignedToStore(OriginalFormatId);
        }

        [Obsolete("This method will be removed in next major version, Use IMediaVersionRepository.FindByState instead.")]
        public virtual IList<DbMediaContentReference> GetOriginalMediaContentReferencesAssignedToStoreButNotMarkedAsStored()
        {
            return MediaContentRepository.GetMediaContentReferencesAssignedToStoreButNotMarkedAsStored(OriginalFormatId);
        }

        #endregion

        #region Reading content

        public virtual MediaContent GetMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            parameters = parameters ?? MediaContentRequestParameters.Stream;
            var defaultContent = MediaStreamUtil.GetDefaultContent(reference);
            if (defaultContent != null)
            {
                return defaultContent;
            }

            EnsureContentIsCreated(ref reference, parameters);

            var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId);
            if (storage == null)
            {
                // An original that is not stored yet is read from its upload.
                if (reference.MediaFormatId == OriginalFormatId && !string.IsNullOrEmpty(reference.MediaStorageValue))
                {
                    var uploads = IVObjectFactory.GetInstance<IUpload>();
                    var uploadContentId = new UploadContentId(reference.MediaStorageValue);
                    if (uploads.Exists(uploadContentId))
                    {
                        return new BinaryHttpMediaContent(reference, uploads.Read(uploadContentId, reference.MediaContentReferenceId, null, parameters.RequestFormat))
                        {
                            Download = parameters.Download,
                            ETag = reference.ETag,
                            LastModified = reference.DateModified ?? DateTime.UtcNow
                        };
                    }
                }
                throw new ContentNotFoundException("No stored content for media content reference " + reference.MediaContentReferenceId);
            }
            return storage.ReadMediaContent(reference, parameters);
        }

        public virtual MediaContent GetMediaContentById(string mediaContentReferenceId, long offset, long length)
        {
            var reference = MediaStreamUtil.GetContentReference(mediaContentReferenceId, GetDbMediaContentReference);
            if (reference == null)
            {
                throw new ContentNotFoundException("Cannot find media content reference " + mediaContentReferenceId);
            }
            return GetMediaContent(reference, new MediaContentRequestParameters(MediaContentRequestFormat.UriOrStream, offset, length));
        }

        public virtual MediaContent GetPublishedMediaContent(string publishedmediaContentReferenceId, MediaContentRequestParameters parameters)
        {
            var published = PublishedMediaContentRepository.GetPublishedMediaContentReference(publishedmediaContentReferenceId);
            if (published == null)
            {
                throw new ContentNotFoundException("Cannot find published media content reference " + publishedmediaContentReferenceId);
            }
            // A redirected publication points at the publication of a newer version.
            if (!string.IsNullOrEmpty(published.RedirectTo) && published.RedirectTo != publishedmediaContentReferenceId)
            {
                return GetPublishedMediaContent(published.RedirectTo, parameters);
            }
            var reference = published.MediaContentReference ?? MediaContentRepository.GetMediaContentReference(published.MediaContentReferenceId);
            if (reference == null || reference.Deleted)
            {
                throw new ContentNotFoundException("Cannot find media content reference " + published.MediaContentReferenceId);
            }
            return GetMediaContent(reference, parameters);
        }

        public virtual void EnsureContentIsCreated(ref DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (reference.MediaStorageTypeId.HasValue || reference.MediaFormatId == OriginalFormatId)
            {
                return;
            }
            var original = GetOriginalMediaContentReference(reference.VersionId);
            using (var content = MediaConversionService.PerformConversion(original, reference))
            {
                StoreContent(reference, content);
            }
        }

        public virtual BinaryHttpMediaContent GetZipArchiveContent(string key, Range range, string name)
        {
            var file = ZipPackageUtility.GetArchive(key);
            return new BinaryHttpMediaContent
            {
                ContentSource = new FileStreamMediaContentSource(file, range.Offset, range.Length),
                Name = string.IsNullOrEmpty(name) ? file.Name : name,
                ContentType = "application/zip",
                Download = true,
                ETag = key,
                LastModified = file.LastWriteTimeUtc
            };
        }

        public virtual string CreateZipArchive(IEnumerable<int> mediaItemIds, int mediaFormatId)
        {
            var references = new List<DbMediaContentReference>();
            foreach (var mediaItemId in mediaItemIds)
            {
                var mediaItem = MediaItemRepository.GetMediaItem(mediaItemId);
                if (mediaItem?.CurrentVersionId == null || mediaItem.Deleted)
                {
                    continue;
                }
                ThrowUnlessVaultRole(mediaItem.VaultId.GetValueOrDefault(), VaultRoles.View);
                var reference = GetOrCreateMediaVersionContentReference(mediaItem.CurrentVersionId.Value, mediaFormatId, (CorePublishInfo)null);
                if (reference != null)
                {
                    references.Add(reference);
                }
            }
            return ZipPackageUtility.MakeArchive(references, mediaFormatId, ServiceFactory);
        }

        #endregion

        #region Removing content

        public virtual void RemoveMediaContent(DbMediaContentReference reference, Action<DbMediaContentReference> updateAction = null)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId);
            // Content that another reference shares (duplicated content) stays in the storage.
            if (storage != null && storage.CanDeleteContent() && IsContentUnique(reference))
            {
                storage.RemoveMediaContent(reference);
            }
            MediaContentRepository.UpdateReference(reference.MediaContentReferenceId, r =>
            {
                r.MediaStorageTypeId = null;
                r.MediaStorageId = null;
                r.MediaStorageValue = null;
                r.MediaInformation = null;
                r.DateModified = DateTime.UtcNow;
                updateAction?.Invoke(r);
            });
        }

        public virtual bool IsContentUnique(MediaContentBase reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            if (!reference.MediaStorageTypeId.HasValue)
            {
                return true;
            }
            var query = new FindMediaContentReferenceQuery { MediaStorageTypeId = reference.MediaStorageTypeId };
            if (!string.IsNullOrEmpty(reference.MediaStorageValue))
            {
                query.MediaStorageValue = reference.MediaStorageValue;
            }
            else if (reference.MediaStorageId.HasValue)
            {
                query.MediaStorageId = reference.MediaStorageId;
            }
            else
            {
                return true;
            }
            return MediaContentRepository.FindMediaContentReferences(query)
                .All(r => r.MediaContentReferenceId == reference.MediaContentReferenceId);
        }

        public virtual void CleanUpDeletedContent()
        {
            foreach (var mediaItemReference in MediaContentRepository.GetAllContentReferencesMarkedForDelete().ToList())
            {
                try
                {
                    foreach (var reference in mediaItemReference.Versions.SelectMany(v => v.MediaContentReferences))
                    {
                        var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId);
                        if (storage != null && storage.CanDeleteContent() && IsContentUnique(reference))
                        {
                            try
                            {
                                storage.RemoveMediaContent(reference);
                            }
                            catch (Exception ex)
                            {
                                // Content that is already gone from its storage must not keep
                                // the rows alive.
                                Log.Warn("Unable to remove content of media content reference " + reference.MediaContentReferenceId, ex);
                            }
                        }
                    }
                    MediaItemRepository.CleanUpMediaItem(mediaItemReference);
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to clean up deleted content of media item " + mediaItemReference.MediaItemId, ex);
                }
            }
        }

        #endregion

        #region Media information

        public virtual void PopulateOriginalMediaInformation(DbMediaContentReference reference, IMediaStorage mediaStorage, IList<DbMetadata> dbMetadatas, CorePublishInfo publishInfo)
        {
            var request = new OriginalMediaInformationRequest
            {
                Reference = reference,
                MediaStorage = mediaStorage,
                Metadata = dbMetadatas ?? new List<DbMetadata>(),
                CorePublishInfo = publishInfo
            };
            Media media;
            _generatingOriginalInformation++;
            try
            {
                media = Generate(g => g.GenerateOriginalMediaInformation(request), reference);
            }
            finally
            {
                _generatingOriginalInformation--;
            }
            SetMediaInformation(reference, media, publishInfo);
        }

        // how many originals' media information the generators make on this thread (GetOrCreateMediaVersionContentReference)
        [ThreadStatic] private static int _generatingOriginalInformation;

        public virtual void PopulateConvertedMediaInformation(DbMediaContentReference reference, Media originalInformation, IMediaConverterBase converter, IMediaFormat format, CorePublishInfo publishInfo)
        {
            var request = new ConvertedMediaInformationRequest
            {
                Reference = reference,
                OriginalMedia = originalInformation,
                Converter = converter,
                Format = format,
                CorePublishInfo = publishInfo
            };
            var media = Generate(g => g.GenerateConvertedMediaInformation(request), reference);
            SetMediaInformation(reference, media, publishInfo);
        }

        /// <summary>
        /// Every registered generator gets the request in turn; a generator that knows the content
        /// returns the media information (and may build on what an earlier one made).
        /// </summary>
        private Media Generate(Func<IMediaInformationGenerator2, Media> generate, DbMediaContentReference reference)
        {
            Media media = null;
            foreach (var generator in TypeRegistrationService.GetInstances<IMediaInformationGenerator2>())
            {
                var generated = generate(generator);
                if (generated != null)
                {
                    media = generated;
                    reference.Media = media;
                }
            }
            return media;
        }

        private static void SetMediaInformation(DbMediaContentReference reference, Media media, CorePublishInfo publishInfo)
        {
            if (media == null)
            {
                return;
            }
            media.Id = reference.VersionId;
            media.MediaFormatId = reference.MediaFormatId;
            media.Name = media.Name ?? reference.Name;
            media.ContentType = media.ContentType ?? reference.ContentType;
            if (publishInfo == null)
            {
                reference.Media = media;
            }
            else
            {
                reference.PublishedMedia = media;
            }
        }

        public virtual void StorePublishedMediaInformation(DbMediaContentReference mediaContentReference, CorePublishInfo publishInfo)
        {
            if (publishInfo == null)
            {
                throw new ArgumentNullException("publishInfo");
            }
            var published = PublishedMediaContentRepository.GetPublishedMediaContentReference(mediaContentReference.MediaContentReferenceId, publishInfo);
            if (published == null)
            {
                published = new DbPublishedMediaContentReference(mediaContentReference, publishInfo.PublishingSourceId, publishInfo.PublishDetails)
                {
                    Media = mediaContentReference.PublishedMedia
                };
                PublishedMediaContentRepository.Create(published);
            }
            else
            {
                published.Media = mediaContentReference.PublishedMedia ?? published.Media;
                PublishedMediaContentRepository.Update(published);
            }
            mediaContentReference.PublishedMediaContentReferenceId = published.PublishedMediaContentReferenceId;
        }

        public virtual Media CreateMediaInformation(DbMediaContentReference mref, MediaFormatBase format, FindContext findContext)
        {
            return CreateMediaInformation(mref, format, findContext.CorePublishInfo, findContext.MediaBaseUri);
        }

        public virtual Media CreateMediaInformation(DbMediaContentReference mref, MediaFormatBase format, CorePublishInfo publishInfo, Uri mediaBaseUri)
        {
            var source = publishInfo != null ? (mref.PublishedMedia ?? mref.Media) : mref.Media;
            var media = source == null ? new Media() : source.Clone();
            media.Id = mref.VersionId;
            media.MediaFormatId = format?.Id ?? mref.MediaFormatId;
            media.MediaFormatName = format?.Name;
            media.Name = media.Name ?? mref.Name;
            media.ContentType = media.ContentType ?? mref.ContentType;

            // Published content is addressed by its publication, other content by its reference.
            var isPublished = publishInfo != null && mref.PublishedMediaContentReferenceId != null;
            var keyAndName = isPublished ? mref.PublishedMediaContentReferenceId + "/" + mref.Name : mref.MediaKeyAndName;
            if (keyAndName != null)
            {
                media.Url = MediaUrlUtil.CreateUrl(mediaBaseUri ?? new Uri("/", UriKind.Relative), keyAndName, isPublished).ToString();
            }
            return media;
        }

        [Obsolete("Use RenderMediaDisplayInformation(Media,int,PublishInfo,string) instead")]
        public virtual void RenderMediaDisplayInformation(Media media, int versionId)
        {
            RenderMediaDisplayInformation(media, versionId, null, null);
        }

        public virtual void RenderMediaDisplayInformation(Media media, int versionId, CorePublishInfo publishInfo, string mediaBaseUrl)
        {
            if (media == null)
            {
                throw new ArgumentNullException("media");
            }
            if (media.RendererId == null)
            {
                MediaRenderer.SetDefaultRenderer(media);
            }
            // A relative url is resolved against the media base url the caller gives.
            if (!string.IsNullOrEmpty(mediaBaseUrl) && !string.IsNullOrEmpty(media.Url) && !Uri.IsWellFormedUriString(media.Url, UriKind.Absolute))
            {
                media.Url = MediaUrlUtil.EnsureSlashAtEnd(mediaBaseUrl) + media.Url.TrimStart('/');
            }
            media.Html = MediaRenderer.RenderMedia(media);
        }

        #endregion

        #region Publishing

        public virtual string PublishMedia(string mediaContentReferenceId, PublishInfo publishInfo)
        {
            if (publishInfo == null || publishInfo == PublishInfo.Empty)
            {
                throw new ArgumentNullException("publishInfo");
            }
            var reference = MediaContentRepository.GetMediaContentReference(mediaContentReferenceId);
            if (reference == null)
            {
                throw new ContentNotFoundException("Cannot find media content reference " + mediaContentReferenceId);
            }
            var corePublishInfo = ApplicationInstance.GetCorePublishInfo(publishInfo);
            reference = GetOrCreateMediaVersionContentReference(reference.VersionId, reference.MediaFormatId, corePublishInfo);
            return reference.PublishedMediaContentReferenceId;
        }

        #endregion

        #region Content types

        public virtual IList<string> LookupExtensions(string contentType)
        {
            return MediaContentRepository.GetContentTypeDictionary()
                .Where(kv => string.Equals(kv.Value, contentType, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .ToList();
        }

        public virtual string LookupContentType(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return null;
            }
            string contentType;
            var dictionary = MediaContentRepository.GetContentTypeDictionary();
            if (dictionary.TryGetValue(extension, out contentType) || dictionary.TryGetValue(extension.TrimStart('.'), out contentType) || dictionary.TryGetValue("." + extension.TrimStart('.'), out contentType))
            {
                return contentType;
            }
            return null;
        }

        #endregion

        #region Auxiliary content

        public virtual void StoreAuxiliaryContent(DbMediaContentReference reference, AuxiliaryContent content)
        {
            GetAuxiliaryStorage(reference).StoreAuxiliaryContent(reference, content);
        }

        public virtual void StoreAuxiliaryContent(int versionId, AuxiliaryContent content)
        {
            var reference = GetOriginalMediaContentReference(versionId);
            StoreAuxiliaryContent(reference, content);
        }

        public virtual IList<AuxiliaryContentInfo> ListAuxiliaryContent(int versionId, Uri uriBase)
        {
            var reference = GetOriginalMediaContentReference(versionId);
            var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId) as IAuxiliaryMediaStorage;
            return storage == null ? new List<AuxiliaryContentInfo>() : storage.ListAuxiliaryContent(reference, uriBase);
        }

        public virtual void DeleteAuxiliaryContent(int versionId, string key)
        {
            var reference = GetOriginalMediaContentReference(versionId);
            GetAuxiliaryStorage(reference).DeleteAuxiliaryContent(reference, key);
        }

        private IAuxiliaryMediaStorage GetAuxiliaryStorage(DbMediaContentReference reference)
        {
            var storage = ApplicationInstance.GetStorage(reference.MediaStorageTypeId) as IAuxiliaryMediaStorage;
            if (storage == null)
            {
                throw new NotSupportedException("The storage of media content reference " + reference.MediaContentReferenceId + " cannot hold auxiliary content.");
            }
            return storage;
        }

        #endregion

        #region Indexed formats

        public virtual int EnsureIndexedFormatsAreConverted(int[] mediaItemId, ICancellationToken cancellationToken)
        {
            var indexedFormats = MediaFormatRepository.GetIndexableFormats().Where(f => f.Id != OriginalFormatId && !f.Deleted).ToList();
            int converted = 0;
            foreach (var id in mediaItemId)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                var mediaItem = MediaItemRepository.GetMediaItem(id);
                if (mediaItem?.CurrentVersionId == null || mediaItem.Deleted)
                {
                    continue;
                }
                foreach (var format in indexedFormats)
                {
                    try
                    {
                        var reference = GetOrCreateMediaVersionContentReference(mediaItem.CurrentVersionId.Value, format.Id, (CorePublishInfo)null);
                        if (reference != null && !reference.MediaStorageTypeId.HasValue)
                        {
                            EnsureContentIsCreated(ref reference, MediaContentRequestParameters.Stream);
                            converted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Unable to convert media item " + id + " to indexed format " + format.Id, ex);
                    }
                }
            }
            return converted;
        }

        #endregion

        #region Helpers

        private void ThrowUnlessVaultRole(int vaultId, VaultRoles role)
        {
            if ((VaultService.GetVaultAccessForUser(CurrentUser, vaultId) & role) != role)
            {
                throw new UnauthorizedAccessException("User is not authorized to access vault " + vaultId + ".");
            }
        }

        #endregion
    }
}
