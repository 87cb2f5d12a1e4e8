using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Defines interface for repository factory.
    /// </summary>
    public interface IRepositoryFactory
    {
        /// <summary>
        /// Returns static instance of repository of specific type.
        /// </summary>
        /// <typeparam name="T">Type of repository to return.</typeparam>
        /// <returns>Static instance of repository.</returns>
        T GetRepository<T>() where T : class, IRepository;
    }
}
