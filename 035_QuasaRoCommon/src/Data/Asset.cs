using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// One hit of an asset search: the indexed media item with its conversions, metadata,
    /// categories, the caller's access and its symbols.
    /// </summary>
    [Serializable]
    public class Asset
    {
        public int Id { get; set; }

        public int VaultId { get; set; }

        public int VersionId { get; set; }

        public string Name { get; set; }

        public string ContentType { get; set; }

        public DateTime Modified { get; set; }

        public string ModifiedBy { get; set; }

        public bool IsShared { get; set; }

        public bool IsPublished { get; set; }

        public bool CanBeDownloaded { get; set; }

        public double AspectRatio { get; set; }

        public string[] SuggestionData { get; set; }

        /// <summary>
        /// The current user's role in the asset's vault; null when not asked for.
        /// </summary>
        public VaultRoles? Access { get; set; }

        public List<AssetConversion> Conversions { get; set; }

        public List<AssetMetadata> Metadata { get; set; }

        public List<AssetCategory> Categories { get; set; }

        public List<AssetSymbol> Symbols { get; set; }
    }

    /// <summary>
    /// A conversion (media format) of an asset as the search returns it.
    /// </summary>
    [Serializable]
    public class AssetConversion
    {
        public int FormatId { get; set; }

        public string ContentType { get; set; }

        public string Url { get; set; }

        public string Html { get; set; }

        public string RendererId { get; set; }

        public string RendererData { get; set; }

        /// <summary>
        /// Set for web media only.
        /// </summary>
        public int? Width { get; set; }

        public int? Height { get; set; }

        public Media ToMedia()
        {
            return CopyTo(new Media());
        }

        /// <summary>
        /// The conversion as an image; a conversion without size gives width and height 0.
        /// </summary>
        public Image ToImage()
        {
            var image = CopyTo(new Image());
            image.Width = Width ?? 0;
            image.Height = Height ?? 0;
            return image;
        }

        private T CopyTo<T>(T media) where T : Media
        {
            media.MediaFormatId = FormatId;
            media.ContentType = ContentType;
            media.Url = Url;
            media.Html = Html;
            media.RendererId = RendererId;
            media.RendererData = RendererData;
            return media;
        }
    }

    /// <summary>
    /// A metadata value of an asset; the typed value matching the definition's type is set.
    /// </summary>
    [Serializable]
    public class AssetMetadata
    {
        public int DefinitionId { get; set; }

        public string Language { get; set; }

        public string Value { get; set; }

        public bool? BooleanValue { get; set; }

        public int? IntegerValue { get; set; }

        public double? DoubleValue { get; set; }

        public DateTime? DateValue { get; set; }
    }

    /// <summary>
    /// A category of an asset; the index holds ids and names apart, so either may be missing.
    /// </summary>
    [Serializable]
    public class AssetCategory
    {
        public int? Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A symbol shown on an asset (e.g. "shared-media", "video-media", agreement and metadata
    /// symbols).
    /// </summary>
    [Serializable]
    public class AssetSymbol
    {
        public string Symbol { get; set; }

        /// <summary>
        /// Text shown with the symbol: the metadata definition's name, or the agreements it sums up.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The metadata value of a metadata symbol.
        /// </summary>
        public string Value { get; set; }
    }
}
