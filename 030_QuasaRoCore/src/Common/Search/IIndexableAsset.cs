using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// Type that many index engines can index.
    /// </summary>
    public interface IIndexableAsset
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Gets or sets the version id.
        /// </summary>
        int VersionId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the is uploaded and analyzed.
        /// </summary>
        bool IsUploadedAndAnalyzed { get; set; }

        /// <summary>
        /// Gets or sets the is organized.
        /// </summary>
        bool IsOrganized { get; set; }

        /// <summary>
        /// Gets or sets the is published.
        /// </summary>
        bool IsPublished { get; set; }

        /// <summary>
        /// Gets or sets the is shared.
        /// </summary>
        bool IsShared { get; set; }

        /// <summary>
        /// Gets or sets the modified.
        /// </summary>
        DateTime Modified { get; set; }

        /// <summary>
        /// Gets or sets the modified by.
        /// </summary>
        string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the modified by normalized.
        /// </summary>
        string ModifiedByNormalized { get; set; }
        
        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        string ContentType { get; set; }
        
        /// <summary>
        /// Gets or sets the vault id.
        /// </summary>
        int VaultId { get; set; }

        /// <summary>
        /// Gets or sets the content hash id.
        /// </summary>
        int? ContentHashId { get; set; }
        
        /// <summary>
        /// Gets or sets the category id.
        /// </summary>
        int[] CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        string[] Category { get; set; }
        
        /// <summary>
        /// Gets or sets the agreement id.
        /// </summary>
        int[] AgreementId { get; set; }

        /// <summary>
        /// Keys of the consent user agreements linked to the asset; the application cache maps the
        /// same key type to agreement data.
        /// </summary>
        IConsentUserAgreementKey[] ConsentUserAgreements { get; set; }
        
        /// <summary>
        /// Gets or sets the collection id.
        /// </summary>
        int[] CollectionId { get; set; }
        
        /// <summary>
        /// Gets or sets the publishing source id.
        /// </summary>
        int[] PublishingSourceId { get; set; }

        /// <summary>
        /// Gets or sets the metadata.
        /// </summary>
        IIndexableMetadata[] Metadata { get; set; }

        /// <summary>
        /// Gets or sets the conversions.
        /// </summary>
        IIndexableConversion[] Conversions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this asset can be downloaded or antoher associated asset was used.
        /// </summary>
        bool CanBeDownloaded { get; set; }

        /// <summary>
        /// Gets or sets the search score.
        /// </summary>
        /// <remarks>
        /// Not indexable or searchable value.
        /// </remarks>
        float SearchScore { get; set; }

        /// <summary>
        /// Gets or sets the aspect ratio.
        /// </summary>
        double AspectRatio { get; set; }

        /// <summary>
        /// Asset title and other data to be included in suggesions
        /// </summary>
        string[] SuggestionData { get; set; }
    }
}
