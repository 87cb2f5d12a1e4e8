/*
 * Serves media content straight from files under the configured storage folders. A reference's
 * storage id picks the folder and its stored value gives the file path, and ReadMediaContent
 * returns a stream cut to the requested byte range. Storing is not supported: StoreMedia throws,
 * and removal only logs a warning.
 */
using System;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Storage.Data;

namespace QuasaRo.Core.Storage.FolderStorage
{
	public class FolderStorage : IMediaStorage, ICorePlugin
	{
	    private static readonly ILog Log = LogManager.GetLogger(typeof(FolderStorage));

		public void Init(IServiceFactory serviceFactory)
		{

		}

		/// <summary>
		/// Format requests return null. Otherwise the requested offset and length are validated
		/// against the file size, and a validated length of zero is replaced by the file's full
		/// length.
		/// </summary>
		public MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
		{
            // You can not fetch Format from folder storage
            if (parameters.RequestFormat == MediaContentRequestFormat.Format)
                return null;
			var filename = GetFilename(reference);
			Stream stream = null;
			try
			{
				var fileStream = File.OpenRead(filename);
				var length = fileStream.Length;

				var range = new Range(parameters.Offset, parameters.Length);
				range = range.ValidateRange(length);

				stream = new PartialStream(fileStream, range.Offset, range.Length == 0 ? length : range.Length);
                var source = new StreamedMediaContentSource(stream) { Offset = range.Offset, TotalLength = length };
                return new BinaryHttpMediaContent(reference, source);
			}
			catch
			{
				if (stream != null)
				{
					stream.Dispose();
				}
				throw;
			}
		}

		private string GetFilename(MediaContentBase contentBase)
		{
			if (!contentBase.MediaStorageId.HasValue)
			{
				throw new QuasaRoCoreException("FolderStorage content needs a MediaStorageId");
			}
			var folderId = contentBase.MediaStorageId.Value;
			var folder = FolderStorageConfigurationHelper.Folders.FirstOrDefault(x => x.Id == folderId);
			if (folder == null)
			{
				throw new QuasaRoCoreException("FolderStorage configuration does not contain a folder with id " + folderId);
			}

		    var storageData = StorageData.Parse(contentBase.MediaStorageValue);
            // When Parse returns null, the path is built from the folder path, the stored value
            // and the name. Path.Combine returns its second argument when that argument is rooted,
            // so with an absolute folder path this full path passes through the final Combine
            // unchanged.
            String localPath = storageData != null ? storageData.RelativePath : Path.Combine(folder.Path, contentBase.MediaStorageValue, contentBase.Name);
			return Path.Combine(folder.Path, localPath);
		}

		/// <summary>
		/// Only logs a warning; no file is ever deleted from the folder.
		/// </summary>
		public void RemoveMediaContent(DbMediaContentReference reference)
		{
			Log.Warn(string.Format("FolderStorage did not remove content {0}:{1}", reference.VersionId, reference.MediaStorageValue));
		}

		public bool CanStoreMedia(MediaContent content)
		{
			return false;
		}

		public bool CanDeleteContent()
		{
			return false;
		}

	    public void StoreMedia(MediaContent content)
		{
			throw new NotSupportedException("FolderStorage cannot store media");
		}

		public StorageLicenseAgreement GetLicenseAgreement()
		{
			return null;
		}

		public bool CanReadBinaryContent()
		{
			return true;
		}

        /// <summary>
        /// Only binary reading is reported as supported; removal and every other feature answer
        /// false.
        /// </summary>
        public bool SupportsFeature(MediaStorageFeature feature)
        {
            switch (feature)
            {
                case MediaStorageFeature.RemoveContent:
                    return CanDeleteContent();
                case MediaStorageFeature.BinaryContent:
                    return CanReadBinaryContent();
                default:
                    return false;
            }
        }
    }
}
