/*
 * Media storage that keeps small binary content as whole byte arrays in a database through an
 * ISmallMediaRepository. CanStoreMedia accepts binary HTTP content that is not video and whose
 * total length is within a configurable limit. StoreMedia copies the bytes into a
 * SmallMediaContent and creates or replaces the row. ReadMediaContent loads the row and returns
 * either all of it or a requested byte range. The size limit is read once from application
 * settings and kept in a static field shared by all instances.
 */
using System;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    public class SmallMediaStorage : IMediaStorage
    {
        public SmallMediaStorage() : this( null )
        {
        }

        /// <summary>
        /// A null repository is replaced by the one resolved from the IVObjectFactory container,
        /// which is how the parameterless constructor obtains one.
        /// </summary>
        public SmallMediaStorage(ISmallMediaRepository repository)
        {
            // set up repository
            if (repository == null)
                repository = IVObjectFactory.GetInstance<ISmallMediaRepository>();
            Repository = repository;
        }

        protected ISmallMediaRepository Repository { get; private set; }

        private const string MaxStorageLengthConfigurationName = "SmallMediaStorage_MaxStorageLength";
        /// <summary>
        /// Static and never reset, so a changed setting takes effect only in a new process.
        /// </summary>
        private static long? _maxStorageLength;
        private static long MaxStorageLength
        {
            get
            {
                if ( !_maxStorageLength.HasValue )
                {
                    // A missing or non-numeric setting falls back to 1048576, which is compared
                    // against content length in bytes.
                    if ( !long.TryParse(CoreConfigurationSection.Instance.AppSettings[MaxStorageLengthConfigurationName], out var maxStorageLength ) )
                        maxStorageLength = 1048576;
                    _maxStorageLength = maxStorageLength;
                }
                if ( !_maxStorageLength.HasValue )
                    throw new ApplicationException("MaxStorageLength could not be determined");
                return _maxStorageLength.Value;
            }
        }

        public MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            // Requests in BinaryOrFile format get null back instead of content.
            if (parameters.RequestFormat == MediaContentRequestFormat.BinaryOrFile)
                return null;

            var data = Repository.Read(reference.MediaContentReferenceId);
            if (data == null)
                throw new ApplicationException("Cannot find MediaContent with id " + reference.MediaContentReferenceId + " in SmallMediaStorage");
            if (data.Content == null)
                throw new ApplicationException("Content is null for MediaContent with id " + reference.MediaContentReferenceId + " in SmallMediaStorage");

            // check parameters
            byte[] buffer;
            var defaultRange = new Range(parameters.Offset, parameters.Length);
            // ValidateRange fits the requested offset and length to the stored length. When it
            // yields Range.All, the stored array is handed out without a copy.
            var range = defaultRange.ValidateRange(data.Content.Length);
            if (range == Range.All)
                buffer = data.Content;
            else
            {
                // For example, a 1000-byte item with a validated range of offset 200 and length
                // 100 copies bytes 200 to 299 into a new 100-byte buffer.
                buffer = new byte[range.Length];
                Array.Copy(data.Content, range.Offset, buffer, 0, range.Length);
            }

            // TotalLength and Offset record where the returned slice sits within the full stored
            // item.
            var source = new BufferedMediaContentSource(buffer) { TotalLength = data.Content.Length, Offset = range.Offset };
            return new BinaryHttpMediaContent(reference, source);
        }

        public void Init(IServiceFactory serviceFactory)
        {
        }

        #region IMediaStorage

        public void RemoveMediaContent(DbMediaContentReference reference)
        {
            // SmallMediaRepository.Delete returns without error when no row has this id.
            Repository.Delete(reference.MediaContentReferenceId);
        }

        #endregion

        #region IMediaStorage implementation

        public bool CanStoreMedia(MediaContent content)
        {
            // Video is refused whatever its size, and ToLower makes the 'video/' check
            // case-insensitive.
            if (content is BinaryHttpMediaContent && content.ContentType != null &&
                content.ContentType.ToLower().StartsWith("video/"))
                return false;
            // Non-binary content gives a null length, and a null compared with <= is false, so it
            // is refused. With the default limit of 1048576, a 500000-byte image passes and a
            // 2000000-byte file does not.
            return (content as BinaryHttpMediaContent)?.ContentSource.TotalLength <= MaxStorageLength;
        }

        public bool CanDeleteContent()
        {
            return true;
        }

        public void StoreMedia( MediaContent content )
        {
            // sanity check
            if (!(content is BinaryHttpMediaContent))
                throw new ArgumentException("Cannot store non BinaryMediaContent");

            var httpMedia = (BinaryHttpMediaContent) content;
            // The whole content is read into one array and stored as a single row.
            byte[] buffer = httpMedia.ContentSource.GetBytes();
            // Storing the same reference id again replaces the earlier row through CreateOrUpdate.
            var smallMediaContent = new SmallMediaContent { MediaContentReferenceId = content.MediaContentReferenceId, Content = buffer};

            // since this method is called encapsulated inside a transaction, we don't need a transaction here
            Repository.CreateOrUpdate(smallMediaContent);
        }

        public StorageLicenseAgreement GetLicenseAgreement()
        {
            return null;
        }

        public bool CanReadBinaryContent()
        {
            return true;
        }

        public bool SupportsFeature(MediaStorageFeature feature)
        {
            // Only Delete and ReadBinaryContent are supported, both reported as true; every other
            // feature gives false.
            switch ( feature )
            {
                case MediaStorageFeature.Delete :
                    return CanDeleteContent();
                case MediaStorageFeature.ReadBinaryContent:
                    return CanReadBinaryContent();
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            // Reading MaxStorageLength here loads the setting if no earlier call has done so.
            return string.Format("Max storage {0}", MaxStorageLength);
        }
        #endregion
    }
}
