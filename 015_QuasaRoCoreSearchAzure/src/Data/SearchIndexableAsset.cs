/*
 * Adapts any IIndexableAsset into a concrete object that Newtonsoft.Json can write to a search
 * index and read back from it. The copying constructor fills each field from the source asset. It
 * swaps the interface-typed metadata, conversion and consent entries for the concrete classes
 * defined below, so deserialization has types it can create. It then trims over-long metadata
 * strings. The parameterless constructors leave everything at defaults for deserialization to
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Search;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    public class SearchIndexableAsset:IIndexDocument, IIndexableAsset
    {
        /// <summary>
        /// The copying constructor cuts a metadata Value or NormalizedValue longer than this to
        /// exactly this many characters.
        /// </summary>
        private const int SearchableEdmStringMaxLength = 32765;
        public string SearchAction { get; set; }

        public SearchIndexableAsset()
        {
        }

        /// <summary>
        /// The key is serialized as the string "id", and the serializer ignores Id itself. Reading
        /// it back parses the string, so Id 42 round-trips as "42" and a non-numeric key throws
        /// FormatException.
        /// </summary>
        [JsonProperty("id")]
        public string Key { get => Id.ToString() ; set=>Id=int.Parse(value); }
        [JsonIgnore]
        public int Id { get; set; }
        public int VersionId { get; set; }
        public string Name { get; set; }
        public bool IsUploadedAndAnalyzed { get; set; }
        public bool IsOrganized { get; set; }
        public bool IsPublished { get; set; }
        public bool IsShared { get; set; }
        public DateTime Modified { get; set; }
        public string ModifiedBy { get; set; }
        public string ContentType { get; set; }
        public int VaultId { get; set; }
        public int? ContentHashId { get; set; }
        public int[]? CategoryId { get; set; }
        public string[] Category { get; set; }
        public int[]? AgreementId { get; set; }

        /// <summary>
        /// The array is typed by interface, so each element goes through the item converter that is
        /// given the concrete key class below.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(Lib.ConcreteTypeConverter<SearchIndexableConsentUserAgreementKey>))]
        public IConsentUserAgreementKey[]? ConsentUserAgreements { get; set; }

        public int[]? CollectionId { get; set; }
        public int[]? PublishingSourceId { get; set; }
        public bool CanBeDownloaded { get; set; }
        /// <summary>
        /// Search responses fill this value; the copying constructor does not set it.
        /// </summary>
        [JsonProperty("@search.score")]
        public float SearchScore { get; set; }

        [JsonProperty(ItemConverterType = typeof(Lib.ConcreteTypeConverter<SearchIndexableMetadata>))]
        public IIndexableMetadata[]? Metadata { get; set; }

        [JsonProperty(ItemConverterType = typeof(Lib.ConcreteTypeConverter<SearchIndexableConversion>))]
        public IIndexableConversion[]? Conversions { get; set; }
        public double AspectRatio { get; set; }
        public string[]? SuggestionData { get; set; }
        public string ModifiedByNormalized { get; set; }

        /// <summary>
        /// Arrays such as CategoryId, Category and SuggestionData are assigned by reference, so the
        /// new object shares them with the source asset. SearchAction is left null here for the
        /// caller to set.
        /// </summary>
        public SearchIndexableAsset(IIndexableAsset asset)
        {
            Id = asset.Id;
            AgreementId = asset.AgreementId;
            // A null source list stays null here, unlike Conversions below.
            ConsentUserAgreements = asset.ConsentUserAgreements?.Select((c) => new SearchIndexableConsentUserAgreementKey(c)).Cast<IConsentUserAgreementKey>().ToArray();
            CategoryId = asset.CategoryId;
            Category = asset.Category;
            CollectionId = asset.CollectionId;
            ContentHashId=asset.ContentHashId;
            ContentType = asset.ContentType;
            // Conversions is never null after this line: a missing source list becomes an empty
            // array, whereas Metadata below stays null.
            Conversions = asset.Conversions?.Select<IIndexableConversion, IIndexableConversion>(c=>new SearchIndexableConversion(c)).ToArray()??Array.Empty<IIndexableConversion>();
            IsOrganized=asset.IsOrganized;
            IsPublished = asset.IsPublished;
            IsShared = asset.IsShared;
            IsUploadedAndAnalyzed = asset.IsUploadedAndAnalyzed;
            Metadata = asset.Metadata?.Select<IIndexableMetadata, IIndexableMetadata>(m=>new SearchIndexableMetadata(m)).ToArray();
            Modified=asset.Modified;
            ModifiedBy=asset.ModifiedBy; 
            ModifiedByNormalized=asset.ModifiedByNormalized;
            PublishingSourceId = asset.PublishingSourceId;
            Name = asset.Name;
            VaultId = asset.VaultId;
            VersionId = asset.VersionId;
            CanBeDownloaded = asset.CanBeDownloaded;
            AspectRatio = asset.AspectRatio;
            SuggestionData = asset.SuggestionData;
            // Trimming works on the new SearchIndexableMetadata copies, so the source asset's
            // strings are unchanged. Both strings must be non-null, because their Length is read
            // directly.
            if (Metadata != null)
            {
                foreach (var item in Metadata)
                {
                    if (item.NormalizedValue.Length > SearchableEdmStringMaxLength)
                    {
                        // Remove keeps only the first 32765 characters, so a 40000-character value
                        // ends up 32765 long.
                        item.NormalizedValue = item.NormalizedValue.Remove(SearchableEdmStringMaxLength);
                    }
                    if (item.Value.Length > SearchableEdmStringMaxLength)
                    {
                        item.Value = item.Value.Remove(SearchableEdmStringMaxLength);
                    }
                }
            }
        }
    }



    /// <summary>
    /// Concrete consent key that the converter creates when reading ConsentUserAgreements. The
    /// copying constructor takes the two ids from any implementation.
    /// </summary>
    public class SearchIndexableConsentUserAgreementKey : IConsentUserAgreementKey
    {
        public int ConsentUserId { get; set; }
        public int ConsentAgreementId { get; set; }

        public SearchIndexableConsentUserAgreementKey()
        {
        }

        public SearchIndexableConsentUserAgreementKey(IConsentUserAgreementKey key)
        {
            ConsentUserId = key.ConsentUserId;
            ConsentAgreementId = key.ConsentAgreementId;
        }

        public SearchIndexableConsentUserAgreementKey(int consentUserId, int consentAgreementId)
        {
            ConsentUserId = consentUserId;
            ConsentAgreementId = consentAgreementId;
        }
    }

    /// <summary>
    /// Field-by-field copy of a metadata entry; the asset constructor truncates only this copy.
    /// </summary>
    public class SearchIndexableMetadata : IIndexableMetadata
    {
        public SearchIndexableMetadata()
        {
        }

        public SearchIndexableMetadata(IIndexableMetadata m)
        {
            DefinitionId = m.DefinitionId;
            Language = m.Language;
            Value = m.Value;
            NormalizedValue = m.NormalizedValue;
            BooleanValue = m.BooleanValue;
            IntegerValue = m.IntegerValue;
            DoubleValue = m.DoubleValue;
            DateValue = m.DateValue;
        }

        public int DefinitionId { get; set; }
        public string Language { get; set; }
        public string Value { get; set; }
        public string NormalizedValue { get; set; }
        public bool? BooleanValue { get; set; }
        public int? IntegerValue { get; set; }
        public double? DoubleValue { get; set; }
        public DateTime? DateValue { get; set; }
    }

    /// <summary>
    /// Concrete conversion entry that copies the format id, path and optional media information
    /// from any implementation.
    /// </summary>
    public class SearchIndexableConversion : IIndexableConversion
    {
        public SearchIndexableConversion()
        {
        }

        public SearchIndexableConversion(IIndexableConversion c)
        {
            FormatId = c.FormatId;
            Path = c.Path;
            MediaInformation = c.MediaInformation;
        }

        public int FormatId { get; set; }
        public string Path { get; set; }
        public string? MediaInformation { get; set; }
    }
}
