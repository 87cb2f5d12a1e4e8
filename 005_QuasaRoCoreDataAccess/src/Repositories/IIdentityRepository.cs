/*
 * Declares the identity queries a repository offers: one unpaged group listing and three paged
 * user lookups, by email, by name or unfiltered.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Directory;
using IVI=QuasaRo.Common.Data.Identity;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IIdentityRepository : IRepository
    {
        List<IVI> GetGroups();

        /// <summary>
        /// Each paged method takes a search or page arguments and returns a list of identities.
        /// </summary>
        List<IVI> FindUsersByEmail(string searchString, int pageIndex, int pageSize);

        List<IVI> FindUsersByName(string searchString, int pageIndex, int pageSize);

        List<IVI> GetAllUsers(int pageIndex, int pageSize);
    }
}
