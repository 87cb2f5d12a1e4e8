/*
 * Returns the current request's user, or the thread principal when there is no HttpContext or no
 * user.
 */
using System.Security.Principal;
using System.Threading;
using QuasaRo.Common.Security;

namespace QuasaRo.Client.Web
{
    internal class HttpContextPrincipalAccessor : ICurrentPrincipalAccessor
    {
        public IPrincipal CurrentPrincipal => System.Web.HttpContext.Current?.User ?? System.Threading.Thread.CurrentPrincipal;
    }
}
