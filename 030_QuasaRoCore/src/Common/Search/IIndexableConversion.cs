namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// Type that conversions can be indexed as.
    /// </summary>
    public interface IIndexableConversion
    {
        /// <summary>
        /// Gets or sets the format id.
        /// </summary>
        int FormatId { get; set; }

        /// <summary>
        /// Gets or sets the media information.
        /// </summary>
        string MediaInformation { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        string Path { get; set; }
    }
}
