namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Marker for repositories; CachedRepositoryRegistry registers every implementation it finds.
    /// </summary>
    public interface IRepository
    {
    }
}
