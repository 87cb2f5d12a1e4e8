/*
 * Implements IRepositoryFactory by resolving each requested repository type from IVObjectFactory,
 * so container registrations decide which implementation is returned.
 */
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess
{
    [System.Serializable]
    public class StructureMapRepositoryFactory : IRepositoryFactory
    {
        public T GetRepository<T>() where T : class, IRepository
        {
             return IVObjectFactory.GetInstance<T>();
        }
    }
}
