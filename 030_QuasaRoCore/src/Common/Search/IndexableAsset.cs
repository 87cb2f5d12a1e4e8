/*
 * Data shapes for an asset as sent to or read from the search index: the asset, its conversions
 * and its metadata values. The boolean status properties are views onto single bits of the
 * AssetState and MediaItemState enums, and the interface-typed arrays are deserialized through a
 * converter bound to the concrete classes below.
 */
using System;
using Newtonsoft.Json;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Lib;

namespace QuasaRo.Core.Common.Search
{
    public class IndexableAsset : IIndexableAsset
    {
        public int Id { get; set; }
        public int VersionId { get; set; }

        public string Name { get; set; }

        public AssetStates AssetState { get; set; }
        public MediaItemStates MediaItemState { get; set; }

        /// <summary>
        /// Reads and writes bit 3 of MediaItemState through BitUtil; the four flag properties have
        /// no storage of their own.
        /// </summary>
        public bool IsUploadedAndAnalyzed
        {
            get { return BitUtil.IsSet((int) MediaItemState, 3); }
            // The setter rewrites the whole enum, so assigning MediaItemState afterwards discards
            // a flag set here.
            set { MediaItemState = (MediaItemStates) BitUtil.Set((int) MediaItemState, 3, value); }
        }
        public bool IsOrganized
        {
            get { return BitUtil.IsSet((int) MediaItemState, 4); }
            set { MediaItemState = (MediaItemStates) BitUtil.Set((int) MediaItemState, 4, value); }
        }

        /// <summary>
        /// Bits 2 and 1 of AssetState back IsPublished and IsShared, the same way MediaItemState
        /// backs the two flags above.
        /// </summary>
        public bool IsPublished
        {
            get { return BitUtil.IsSet((int) AssetState, 2); }
            set { AssetState = (AssetStates) BitUtil.Set((int) AssetState, 2, value); }
        }
        public bool IsShared
        {
            get { return BitUtil.IsSet((int) AssetState, 1); }
            set { AssetState = (AssetStates) BitUtil.Set((int) AssetState, 1, value); }
        }
        

        public DateTime Modified { get; set; }
        public string ModifiedBy { get; set; }

        public string ContentType { get; set; }

        public int VaultId { get; set; }
        public string VaultName { get; set; }

        public int? ContentHashId { get; set; }
        public int? MediaStorageTypeId { get; set; }

        public bool CanBeDownloaded { get; set; }
        public float SearchScore { get; set; }

        public int[] CategoryId { get; set; }

        public string[] Category { get; set; }

        public int[] AgreementId { get; set; }

        public IConsentUserAgreementKey[] ConsentUserAgreements { get; set; }

        public int[] CollectionId { get; set; }

        public int[] PublishingSourceId { get; set; }

        /// <summary>
        /// Json.NET cannot create interface instances, so each element is read through the
        /// converter bound to IndexableMetadata.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(ConcreteTypeConverter<IndexableMetadata>))]
        public IIndexableMetadata[] Metadata { get; set; }

        /// <summary>
        /// Same arrangement as Metadata, with IndexableConversion as the concrete element type.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(ConcreteTypeConverter<IndexableConversion>))]
        public IIndexableConversion[] Conversions { get; set; }

        public double AspectRatio { get; set; }

        public string[] SuggestionData { get; set; }

        public string ModifiedByNormalized { get; set; }
    }

    public class IndexableConversion : IIndexableConversion
    {
        public int FormatId { get; set; }

        public string Path { get; set; }

        public string MediaInformation { get; set; }

    }

    public class IndexableMetadata : IIndexableMetadata
    {
        public int DefinitionId { get; set; }

        public string Name { get; set; }

        public string DefinitionType { get; set; }

        public int DataTypeId { get; set; }

        public string Language { get; set; }

        public string Value { get; set; }
        public string NormalizedValue { get; set; }

        public bool? BooleanValue { get; set; }
        public int? IntegerValue { get; set; }
        public double? DoubleValue { get; set; }
        /// <summary>
        /// Has no field of its own and round-trips through DoubleValue, so decimals with more than
        /// 15 significant digits come back rounded, and a double beyond the decimal range makes the
        /// getter throw OverflowException.
        /// </summary>
        public decimal? DecimalValue
        {
            get { return DoubleValue.HasValue ? (decimal) DoubleValue.GetValueOrDefault() : (decimal?) null; }
            set { DoubleValue = value.HasValue ? (double) value.GetValueOrDefault() : (double?) null; }
        }

        public DateTime? DateValue { get; set; }

    }
}
