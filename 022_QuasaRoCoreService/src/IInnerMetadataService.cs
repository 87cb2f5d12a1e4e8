using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Internal metadata operations shared by other services, below the public contract.
    /// </summary>
    internal interface IInnerMetadataService : IMetadataService, IServiceBase
    {
        Dictionary<int, Media> GetOriginalMediaInformationDictionary(FindContext context);

        /// <summary>
        /// Batch lookup: takes a list of version ids and returns database metadata rows.
        /// </summary>
        IList<DbMetadata> GetMetadata(IList<int> versionId);

        /// <summary>
        /// Get translated metadata value for the given version, metadata and language.
        /// Attempts to get the given languages translated value. If none exists, the original
        /// metadata value is returned.
        /// </summary>
        /// <param name="versionId">Id of which version to get translated metadata from.</param>
        /// <param name="metadataDefinitionId">Metadata key</param>
        /// <param name="languageCode">Language to get metadata for</param>
        /// <returns>Translated metadata value or default (original) value if none exists.</returns>
        string GetTranslatedOrDefaultMetadata(int versionId, int metadataDefinitionId, string languageCode);

        /// <summary>
        /// Stores raw analysed metadata for one version.
        /// </summary>
        void SaveRawMetadata(int versionId, IList<RawMetadata> rawMetadataList);

        /// <summary>
        /// The type argument limits which kinds of metadata are copied from one version to the
        /// other.
        /// </summary>
        void CopyMetadata(int fromVersionId, int toVersionId, MetadataDefinitionTypes ofType);
    }
}
