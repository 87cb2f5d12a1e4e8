using System.Collections.Generic;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository for media conversion.
    /// </summary>
    public interface IMediaConversionRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Gets all media converter types.
        /// </summary>
        /// <returns>All media converter types.</returns>
        IList<DbMediaConverterType> GetAllMediaConverterTypes();

        /// <summary>
        /// Gets the media converter type.
        /// </summary>
        /// <param name="mediaConverterType">Media converter type which to get.</param>
        /// <returns>Media converter type.</returns>
        DbMediaConverterType GetMediaConverterType(string mediaConverterType);

        /// <summary>
        /// Registers the new instance of media converter type.
        /// </summary>
        /// <param name="mediaConverterType">Media converter type to register.</param>
        void RegisterMediaConverterType(DbMediaConverterType mediaConverterType);

        /// <summary>
        /// Updates the existing media converter type.
        /// </summary>
        /// <param name="mediaConverterType">Media converter type to update.</param>
        void UpdateMediaConverterType(DbMediaConverterType mediaConverterType);

        /// <summary>
        /// Deletes the media converter type.
        /// </summary>
        /// <param name="mediaConverterTypeId">Id of media converter type to delete.</param>
        void DeleteMediaConverterType(int mediaConverterTypeId);

        /// <summary>
        /// Gets the active media converters.
        /// </summary>
        /// <param name="serviceFactory">Service factory for media converters.</param>
        /// <returns>List of active media converters.</returns>
        [System.Obsolete("Use IInnerMediaConversionService.ActiveMediaConverters instead")]
        IList<CorePluginInfo<IMediaConverter>> GetActiveMediaConverters(QuasaRo.Common.Services.IServiceFactory serviceFactory);

        /// <summary>
        /// Marks the content for regenerate.
        /// </summary>
        /// <param name="originalContentType">Content type of original media.</param>
        /// <param name="originalFormatId">Id of the original format.</param>
        /// <param name="converterTypeId">Converter type id.</param>
        /// <returns>Count who are marked for regeneration.</returns>
        int MarkContentForRegenerate(string originalContentType, int originalFormatId, int converterTypeId);

        /// <summary>
        /// Function to mark all media content in storage for regeneration.
        /// </summary>
        /// <param name="storageId">Storage id</param>
        /// <param name="originalFormatId">Format id</param>
        /// <param name="contentTypePrefix">Content type</param>
        int MarkContentInStorageForRegenerate(int storageId, int originalFormatId, string contentTypePrefix);

        /// <summary>
        /// Registers a conversion effect factory type so it can be found among the active
        /// factories.
        /// </summary>
        void RegisterConversionEffectFactoryType(DbConversionEffectFactoryType effectFactoryType);

        /// <summary>
        /// Active conversion effect factories keyed by int, so callers can look up a factory
        /// directly by key.
        /// </summary>
        Dictionary<int, IConversionEffectFactory> GetActiveConversionEffectFactories();
    }
}
