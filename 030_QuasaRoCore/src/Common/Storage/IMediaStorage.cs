using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Storage
{
    /// <summary>
    /// Plugin contract for reading, storing and removing media binaries.
    /// </summary>
    public interface IMediaStorage : ICorePlugin
    {
        MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters);

        void RemoveMediaContent(DbMediaContentReference reference);

        /// <summary>
        /// Check this before calling StoreMedia for the same content.
        /// </summary>
        bool CanStoreMedia(MediaContent content);

        bool CanDeleteContent();

        void StoreMedia(MediaContent content);

        StorageLicenseAgreement GetLicenseAgreement();

        bool CanReadBinaryContent();

        /// <summary>
        /// General feature query. Two of its features also have their own Can methods above.
        /// </summary>
        bool SupportsFeature(MediaStorageFeature feature);
    }

    public enum MediaStorageFeature
    {
        /// <summary>
        /// New features go at the end so existing implicit values stay the same.
        /// </summary>
        StoreFromUrl,
        CanDeleteContent,
        CanReadBinaryContent,

        // Names the storages of later versions use for the same features.
        Delete = CanDeleteContent,
        DeleteContent = CanDeleteContent,
        RemoveContent = CanDeleteContent,
        BinaryContent = CanReadBinaryContent,
        BinaryRead = CanReadBinaryContent,
        ReadBinaryContent = CanReadBinaryContent,
        ReadContent = CanReadBinaryContent,
        /// <summary>
        /// The storage takes content as a stream.
        /// </summary>
        StreamContent,
        /// <summary>
        /// The storage delivers content itself (e.g. by redirect).
        /// </summary>
        Delivery

    }
}
