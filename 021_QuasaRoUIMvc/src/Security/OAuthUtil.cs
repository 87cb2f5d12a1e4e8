/*
 * Converts between OWIN authentication tickets and the application's IdentityTicket by copying
 * claims. GetAuthenticationTicketAsync builds a ClaimsIdentity of the given authentication type
 * from the ticket's claims and wraps it in a ticket with empty properties. GetIdentityTicket goes
 * the other way, copying an identity's claims into a new IdentityTicket. The identity is produced
 * through Task.FromResult, so awaiting it completes synchronously.
 */
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace QuasaRo.UI.Mvc.Security
{
    public static class OAuthUtil
    {
        /// <summary>
        /// Looked up on every read instead of cached; throws QuasaRoConfigurationException when the
        /// configured security manager is not an ILocalSecurityManager.
        /// </summary>
        private static ILocalSecurityManager LocalSecurityManager
        {
            get
            {
                var securityManager = SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager;
                if (securityManager == null)
                {
                    throw new QuasaRoConfigurationException("Configured SecurityManager is not a ILocalSecurityManager");
                }
                return securityManager;
            }
        }

        public static async Task<AuthenticationTicket> GetAuthenticationTicketAsync(IOwinContext context,
                                                                                    string authenticationType,
                                                                                    IdentityTicket ticket)
        {
            var identity = await GenerateUserIdentityAsync(context, authenticationType, ticket);

            // No expiry or persistence is set on these properties.
            var properties = new AuthenticationProperties();

            return new AuthenticationTicket(identity, properties);
        }

        public static Task<System.Security.Claims.ClaimsIdentity> GenerateUserIdentityAsync(IOwinContext context,
                                                                                    string authenticationType,
                                                                                    IdentityTicket ticket)
        {
            var userIdentity = new System.Security.Claims.ClaimsIdentity(authenticationType);

            // The null-conditional makes a null and an empty claim list behave alike: the identity
            // keeps its authentication type but gets no claims.
            if (ticket.Claims?.Count > 0)
            {
                userIdentity.AddClaims(ticket.Claims.ToClaim());
            }

            return Task.FromResult(userIdentity);
        }

        public static IdentityTicket GetIdentityTicket(AuthenticationTicket ticket)
        {
            // Only the claims cross over; ticket.Identity must be non-null here.
            return new IdentityTicket
                       {
                           Claims = ticket.Identity.GetClaims().ToClaimInfo()
            };
        }
    }
}
