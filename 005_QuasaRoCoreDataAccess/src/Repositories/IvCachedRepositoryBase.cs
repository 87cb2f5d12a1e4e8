/*
 * Lets cached decorators stand in where an IIvRepositoryBase is expected. RepositoryFactory reads
 * and writes go directly to the wrapped repository, which holds the only copy.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <inheritdoc />
    public abstract class IvCachedRepositoryBase<T> : CachedRepositoryBase<T>, IIvRepositoryBase where T : IIvRepositoryBase
    {
        public IRepositoryFactory RepositoryFactory
        {
            get { return Repository.RepositoryFactory; }
            set
            {
                var repository = Repository;
                repository.RepositoryFactory = value;
            }
        }

        protected IvCachedRepositoryBase(T repository) : base(repository)
        {
        }
    }
}
