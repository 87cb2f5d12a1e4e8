/*
 * Static access to the current user, stored per request in HttpContext.Items or, with no request,
 * in the Items of a QuasaRoCorePrincipal on the thread, which ImpersonateCurrentThread sets up.
 */
using System.Collections;
using System.Threading;
using System.Web;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using System;

namespace QuasaRo.Core.Common.Security
{
    public static class IvSecurity
    {
        private const string IvUserKey = "iv_user";
        /// <summary>
        /// One shared instance returned whenever no user is stored, so every caller in that state
        /// gets the same object.
        /// </summary>
        private static readonly IUser AnonymousUser = new User();

        /// <summary>
        /// The user is looked up in the HttpContext items, then in an QuasaRoCorePrincipal's
        /// Items. Otherwise a new User is built on each read and never stored.
        /// </summary>
        public static IUser CurrentUser
        {
            get
            {
                IUser user;
                if (HttpContext.Current != null)
                {
                    user = HttpContext.Current.Items[IvUserKey] as IUser;
                }
                else if (Thread.CurrentPrincipal is QuasaRoCorePrincipal)
                {
                    // A direct cast, unlike the as-cast above, so a non-IUser value under this key
                    // throws InvalidCastException.
                    user = (IUser) ((QuasaRoCorePrincipal) Thread.CurrentPrincipal).Items[IvUserKey];
                }
                else
                {
                    // This result is never null, so AnonymousUser can only come from the first two
                    // branches.
                    user = new User(Thread.CurrentPrincipal);
                }
                return user ?? AnonymousUser;
            }
            set
            {
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.Items[IvUserKey] = value;
                }
                else if (Thread.CurrentPrincipal is QuasaRoCorePrincipal)
                {
                    ((QuasaRoCorePrincipal) Thread.CurrentPrincipal).Items[IvUserKey] = value;
                }
                else
                {
                    // Outside a request, setting the user requires an QuasaRoCorePrincipal on
                    // the thread, as ImpersonateCurrentThread provides.
                    throw new QuasaRoCoreException("Cannot set CurrentUser on an non HttpContext");
                }
            }
        }


        /// <summary>
        /// True only when the key exists with a non-null value; with neither an HttpContext nor a
        /// QuasaRoCorePrincipal it throws instead of returning false.
        /// </summary>
        public static bool IsSet
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    IDictionary items = HttpContext.Current.Items;
                    return items.Contains(IvUserKey) && items[IvUserKey] != null;
                }
                else if (Thread.CurrentPrincipal is QuasaRoCorePrincipal)
                {
                    var items = ((QuasaRoCorePrincipal) Thread.CurrentPrincipal).Items;
                    return items.Contains(IvUserKey) && items[IvUserKey] != null;
                }
                else
                {
                    throw new QuasaRoCoreException("Cannot set CurrentUser on an non HttpContext");
                }
            }
        }

        /// <summary>
        /// Bitwise test on GlobalRoles flags: passing a combination of roles returns true when the
        /// user holds any one of them, since any shared bit makes the AND nonzero.
        /// </summary>
        public static bool IsUserInRole(GlobalRoles role)
        {
            return (CurrentUser.GlobalRoles & role) > 0;
        }
    }
}
