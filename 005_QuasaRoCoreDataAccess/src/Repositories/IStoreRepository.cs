using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Repository whose items are saved with one call, created or updated depending on their key.
    /// </summary>
    public interface IStoreRepository<T> : ICrudRepositoryBase<T, int> where T : class, IItem<int>
    {
        void Store(T item);
    }
}
