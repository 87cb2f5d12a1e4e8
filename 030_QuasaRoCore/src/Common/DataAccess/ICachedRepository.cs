namespace QuasaRo.Core.Common.DataAccess
{
    /// <summary>
    /// The cached repository interface.
    /// </summary>
    public interface ICachedRepository
    {
        /// <summary>
        /// Drops any cached entries so that the next read goes back to the store.
        /// </summary>
        void ClearCache();
    }
}
