/*
 * An in-process principal in the Administrator role whose lazily created Items table holds the
 * current user when no HTTP request is active.
 */
using System.Collections;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;

namespace QuasaRo.Core.Common.Security
{
    public class QuasaRoCorePrincipal : GenericPrincipal
    {
        private Hashtable _items;

        public IDictionary Items
        {
            get { return _items ?? (_items = new Hashtable()); }
        }

        public QuasaRoCorePrincipal()
            : base(new QuasaRoCoreIdentity(), new string[] { "Administrator" })
        {
        }

        public static void ImpersonateCurrentThread()
        {
            // Must precede the next line: without an HttpContext the CurrentUser setter requires
            // this principal on the thread.
            Thread.CurrentPrincipal = new QuasaRoCorePrincipal();
            IvSecurity.CurrentUser = CoreUser.Create(Thread.CurrentPrincipal, null);
        }
    }

    internal class QuasaRoCoreIdentity : ClaimsIdentity
    {
        #region Constructor

        public QuasaRoCoreIdentity()
            : base(DefaultClaims, "QuasaRoCore")
        {
        }

        #endregion

        #region Members

        /// <summary>
        /// As a static field it is initialized before any instance constructor runs, so the base
        /// call above can use it.
        /// </summary>
        private static readonly Claim[] DefaultClaims = new[]
        {
            new Claim(ClaimTypes.Name, "QuasaRoCore"),
            new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"),
        };

        #endregion
    }
}
