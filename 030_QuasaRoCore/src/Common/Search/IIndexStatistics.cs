namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// Information about the size of the index
    /// </summary>
    public interface IIndexStatistics
    {
        /// <summary>
        /// The number of documents in the index
        /// </summary>
        int DocumentCount { get; }

        /// <summary>
        /// The size of the index in bytes
        /// </summary>
        long StorageSize { get; }
    }
}
