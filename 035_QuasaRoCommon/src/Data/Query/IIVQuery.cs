namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// An interface to denote any query that will be used against QuasaRo
    /// </summary>
    /// <typeparam name="TFilter">The type of filter to use with this query</typeparam>
    public interface IIVQuery<out TFilter> where TFilter : IIVFilter
    {
        /// <summary>
        /// The filter for this query
        /// </summary>
        TFilter Filter { get; }

        /// <summary>
        /// Whether the local client cache should be ignored as the result is known to have changed
        /// </summary>
        bool IgnoreClientCache { get; }
    }
}
