/*
 * Holds the current API user and derives a claim check and a user name from it.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Lib
{
    public class ApiUserState
    {
        public IUser CurrentUser { get; set; }

        /// <summary>
        /// True only when some claim type ends with the clientidentity suffix; a null user or a
        /// null claim list gives false.
        /// </summary>
        public bool HasClientIdentityClaim => CurrentUser?.Claims?.Any(c => c.Type.EndsWith("identity/claims/clientidentity")) == true;

        public string UserName => CurrentUser?.Username ?? string.Empty;

        public ApiUserState(IUser currentUser)
        {
            CurrentUser = currentUser;
        }
    }
}
