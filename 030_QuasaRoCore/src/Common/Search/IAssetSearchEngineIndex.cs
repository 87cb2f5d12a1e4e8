namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// The index document.
    /// </summary>
    public interface IAssetSearchEngineIndex
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        int Id { get; set; }
    }
}
