using System;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Core.DataAccess.Repositories;
using Microsoft.Owin.Security.Infrastructure;

namespace QuasaRo.UI.Mvc.Security
{
    /// <summary>
    /// Authorization codes are the tokens a user approves through the pin flow
    /// (IOAuthService.RegisterAuthorizationToken); redeeming one at the token endpoint gives a
    /// ticket with the claims stored for it, once.
    /// </summary>
    public class IvOAuthAuthorizationCodeProvider : IAuthenticationTokenProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IvOAuthAuthorizationCodeProvider));

        private IOAuthAuthorizationTokenRepository Repository => IVObjectFactory.GetInstance<IOAuthAuthorizationTokenRepository>();

        /// <summary>
        /// Codes are only issued by approving a pin, never by the authorize endpoint.
        /// </summary>
        public void Create(AuthenticationTokenCreateContext context)
        {
            throw new NotSupportedException("Authorization codes are issued through pin approval only.");
        }

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            Create(context);
            return Task.FromResult(0);
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException("Only ReceiveAsync is supported.");
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            var repository = Repository;
            var authorizationToken = string.IsNullOrEmpty(context.Token) ? null : repository.GetByToken(context.Token);
            if (authorizationToken == null || authorizationToken.Expires < DateTime.UtcNow)
            {
                Log.Warn("Authorization code grant failed: unknown or expired code.");
                return;
            }
            // A code is redeemed once.
            repository.Delete(authorizationToken.Id);

            var identityTicket = IdentityTicket.Parse(authorizationToken.Data);
            context.OwinContext.Set(IvOAuthAuthorizationServerProvider.IdentityTicketKey, identityTicket);

            var ticket = await OAuthUtil.GetAuthenticationTicketAsync(context.OwinContext, "bearer", identityTicket);
            ticket.Properties.ExpiresUtc = DateTime.SpecifyKind(authorizationToken.Expires, DateTimeKind.Utc);
            ticket.Properties.Dictionary["client_id"] = authorizationToken.ClientId;
            if (!string.IsNullOrEmpty(authorizationToken.RedirectUrl))
            {
                ticket.Properties.Dictionary["redirect_uri"] = authorizationToken.RedirectUrl;
            }
            context.SetTicket(ticket);
        }
    }
}
