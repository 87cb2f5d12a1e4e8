/*
 * Base for media storage types: derived classes implement reading, storing and removing content
 * and the capability checks. SupportsFeature turns those checks into answers for the feature
 * values.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Common.Storage
{
    /// <summary>
    /// This class makes it easier to implement IMediaStorage for specific media storage types
    /// </summary>
    public abstract class MediaStorageBase : IMediaStorage
    {
        protected MediaStorageBase()
        {
        }

        /// <summary>
        /// Read media content for the provided DbMediaContent
        /// </summary>
        public abstract QuasaRo.Core.Common.Data.MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters);

        /// <summary>
        /// Delete media contents for the provided media content ids
        /// </summary>
        public abstract void RemoveMediaContent(DbMediaContentReference reference);

        /// <summary>
        /// CanStoreMedia decides per content item, while the two parameterless checks describe the
        /// storage as a whole.
        /// </summary>
        public abstract bool CanStoreMedia(QuasaRo.Core.Common.Data.MediaContent content);

        public abstract bool CanDeleteContent();

        /// <summary>
        /// Stores the media to this media storage
        /// </summary>
        public abstract void StoreMedia(QuasaRo.Core.Common.Data.MediaContent content);

        public abstract bool CanReadBinaryContent();

        public abstract void Init(IServiceFactory serviceFactory);

        /// <summary>
        /// No license agreement unless a derived storage overrides this.
        /// </summary>
        public virtual StorageLicenseAgreement GetLicenseAgreement()
        {
            return null;
        }

        /// <summary>
        /// Only CanDeleteContent and CanReadBinaryContent are answered, each by calling its
        /// matching abstract check; any other feature gives false unless a derived class overrides
        /// this method to handle it.
        /// </summary>
        public virtual bool SupportsFeature(MediaStorageFeature feature)
        {
            switch (feature)
            {
                case MediaStorageFeature.CanDeleteContent:
                    return CanDeleteContent();

                case MediaStorageFeature.CanReadBinaryContent:
                    return CanReadBinaryContent();
            }

            return false;    // Be default, no features are supported (secure by default)
        }
    }
}
