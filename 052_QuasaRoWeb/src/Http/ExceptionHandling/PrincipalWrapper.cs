/*
 * Adapts an IPrincipal to IPrincipalInfo by reading the name, authentication flag and
 * authentication type from its Identity on each access.
 */
using System.Security.Principal;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    internal class PrincipalWrapper : IPrincipalInfo
    {
        private readonly IPrincipal _principal;

        public PrincipalWrapper(IPrincipal principal)
        {
            _principal = principal;
        }

        public string Username
        {
            get { return _principal.Identity.Name; }
        }

        public bool IsAuthenticated
        {
            get { return _principal.Identity.IsAuthenticated; }
        }

        public string AuthenticationType
        {
            get { return _principal.Identity.AuthenticationType; }
        }

        /// <summary>
        /// A null principal gives null instead of a wrapper, so callers can pass the current
        /// principal without checking it first.
        /// </summary>
        internal static IPrincipalInfo Wrap(IPrincipal principal)
        {
            if (principal == null)
            {
                return null;
            }

            return new PrincipalWrapper(principal);
        }
    }
}
