namespace QuasaRo.Core.Service.Util
{
    using QuasaRo.Common.Lib.IO;
    using QuasaRo.Common.Services;
    using QuasaRo.Core.Common.Data;
    using QuasaRo.Core.Common.DbEntities;
    using QuasaRo.Core.Common.Services;
    using QuasaRo.Core.Configuration;
    using QuasaRo.Core.Util;
    using Ionic.Zip;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The class provides utility methods for working with zip archives.
    /// </summary>
    public static class ZipPackageUtility
    {
        #region Constants and Fields

        internal const string ArchiveExtension = ".zip";

        /// <summary>
        /// Determines the path to the folder where archives with images will be generated. <br />
        /// Uses the configuration file to find this value.
        /// </summary>
        internal static string ArchivePath = IOUtil.GetFolderPath(CoreConfigurationSection.Instance.ZipArchiveFolder, false);

        /// <summary>
        /// Determines the prefix of the archive name for image packing. <br />
        /// Uses the configuration file to find this value.
        /// </summary>
        internal static string ArchivePrefix = CoreConfigurationSection.Instance.ZipFilePrefix;

        #endregion

        #region Public Methods

        /// <summary>
        /// Generates a zip archive with image files.
        /// </summary>
        /// <param name="references">The original images descriptors that should be included into archive package.</param>
        /// <param name="mediaFormatId">The image format Id.</param>
        /// <param name="serviceFactory">A factory to access to media contents service.</param>
        /// <returns>Archive Key - an identifier that's associated with a generated archive.</returns>
        public static string MakeArchive(IList<DbMediaContentReference> references, int mediaFormatId, IServiceFactory serviceFactory)
        {
            DirectoryInfo tempDir = Directory.CreateDirectory(ArchivePath);

            // A new Guid per call means archives never overwrite each other, and GetArchive
            // accepts only keys in this form.
            string archiveKey = System.Guid.NewGuid().ToString();

            var fileInfo = new FileInfo(Path.Combine(tempDir.FullName, ArchivePrefix + archiveKey + ArchiveExtension));

            QuasaRo.Core.Common.Services.IMediaContentService contentService = serviceFactory.GetService<QuasaRo.Core.Common.Services.IMediaContentService>();

            List<BinaryHttpMediaContent> contentsToRelease = new List<BinaryHttpMediaContent>();
            // The archive is written to disk only by Save below, so every entry stream must stay
            // open until then; contents are collected here and disposed only after saving.
            using (ZipFile zipFile = new ZipFile(fileInfo.FullName))
            {
                foreach (var contentReference in references)
                {
                    // This overwrites the format on the caller's reference objects, so the list
                    // comes back changed to mediaFormatId.
                    contentReference.MediaFormatId = mediaFormatId;
                    var mediaContent = contentService.GetMediaContent(contentReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent;
                    // References whose content is missing or not binary are left out of the
                    // archive without notice, so an empty list still gives a valid, empty archive.
                    if (mediaContent != null)
                    {
                        contentsToRelease.Add(mediaContent);

                        // The media item Id prefix keeps entry names apart when two items share a
                        // name; a repeated name within one archive would still make AddEntry fail.
                        string fileName = IVStringUtil.MakeValidFileName(string.Format("{0}_{1}", contentReference.MediaVersion?.MediaItemId ?? contentReference.VersionId, mediaContent.Name));

                        zipFile.AddEntry(fileName, mediaContent.ContentSource.GetStream());
                    }
                }

                zipFile.Save();

                // Disposal runs only when Save succeeds; if a lookup or Save throws, the collected
                // contents are not disposed here.
                contentsToRelease.ForEach(c => c.Dispose());
            }

            return archiveKey;
        }

        /// <summary>
        /// Obtains an archive with images from the archive directory
        /// </summary>
        /// <param name="key">An identifier that's associated with a generated archive.</param>
        /// <returns>An archive file.</returns>
        public static FileInfo GetArchive(string key)
        {
            System.Guid parsedKey;
            // Only a parsable Guid is used in the path, so the key cannot point outside the
            // archive folder.
            if (!System.Guid.TryParse(key, out parsedKey))
            {
                throw new FileNotFoundException("The archive with key " + key + " don't exist on disc."); // NOXLATE
            }

            var file = new FileInfo(Path.Combine(ArchivePath, ArchivePrefix + key + ArchiveExtension));

            if (!file.Exists)
            {
                throw new FileNotFoundException("The archive with key " + key + " don't exist on disc."); // NOXLATE
            }

            return file;
        }

        #endregion
    }
}
