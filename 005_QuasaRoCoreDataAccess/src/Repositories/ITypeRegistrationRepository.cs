/*
 * Declares a store of type registrations that can look up one entry by a Type.
 */
using QuasaRo.Core.Common.DbEntities;
using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface ITypeRegistrationRepository:IStoreRepository<DbTypeRegistration>
    {
        DbTypeRegistration Get(Type type);
    }
}
