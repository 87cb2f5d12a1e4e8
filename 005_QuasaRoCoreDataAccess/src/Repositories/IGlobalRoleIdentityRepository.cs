using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IGlobalRoleIdentityRepository : IIvRepositoryBase
    {
        void CreateOrUpdate(DbGlobalRoleIdentity globalRoleIdentity);

        void Delete(string claimType, string claimValue);

        void DeleteAll();

        void DeleteAll(GlobalRoles role);

        DbGlobalRoleIdentity FindByKey(string claimType, string claimValue);

        List<DbGlobalRoleIdentity> FindByRole(GlobalRoles role);

        IList<DbGlobalRoleIdentity> GetAll();
    }
}
