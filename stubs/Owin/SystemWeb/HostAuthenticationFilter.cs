// Stand-in for the Owin / Microsoft.Owin (Katana) packages and Microsoft.AspNet.WebApi.Owin, which no registry
// serves: HostAuthenticationFilter, which gives Web API the identity an OWIN authentication middleware read.
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace System.Web.Http
{
    public class HostAuthenticationFilter : IAuthenticationFilter
    {
        public HostAuthenticationFilter(string authenticationType)
        {
            if (authenticationType == null) throw new ArgumentNullException(nameof(authenticationType));
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; private set; }

        public bool AllowMultiple { get { return true; } }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            IAuthenticationManager authenticationManager = GetAuthenticationManager(context.Request);
            AuthenticateResult result = await authenticationManager.AuthenticateAsync(AuthenticationType);
            if (result != null && result.Identity != null)
            {
                context.Principal = new ClaimsPrincipal(result.Identity);
            }
        }

        /// <summary>Lets this type's middleware answer a 401 of the request with its challenge.</summary>
        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            IAuthenticationManager authenticationManager = GetAuthenticationManager(context.Request);
            AuthenticationResponseChallenge challenge = authenticationManager.AuthenticationResponseChallenge;
            authenticationManager.AuthenticationResponseChallenge = challenge == null
                ? new AuthenticationResponseChallenge(new[] { AuthenticationType }, new AuthenticationProperties())
                : new AuthenticationResponseChallenge((challenge.AuthenticationTypes ?? new string[0]).Concat(new[] { AuthenticationType }).Distinct().ToArray(), challenge.Properties);
            return Task.FromResult(0);
        }

        private static IAuthenticationManager GetAuthenticationManager(HttpRequestMessage request)
        {
            object value;
            IOwinContext owinContext = null;
            if (request.Properties.TryGetValue("MS_OwinContext", out value))
            {
                owinContext = value as IOwinContext;
            }
            if (owinContext == null && request.Properties.TryGetValue("MS_HttpContext", out value) && value is HttpContextBase)
            {
                owinContext = ((HttpContextBase)value).GetOwinContext();
            }
            if (owinContext == null)
            {
                throw new InvalidOperationException("No OWIN authentication manager is associated with the request.");
            }
            return owinContext.Authentication;
        }
    }
}
