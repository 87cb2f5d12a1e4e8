using System;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Security;
using QuasaRo.Core.DataAccess.Repositories;
using Microsoft.Owin.Security.Infrastructure;

namespace QuasaRo.UI.Mvc.Security
{
    /// <summary>
    /// Access tokens are keys of stored tickets: issuing one stores the protected ticket with its
    /// expiry and hands out the repository's key; a bearer token is turned back into the stored
    /// ticket while it has not expired.
    /// </summary>
    public class IvOAuthAccessTokenProvider : IAuthenticationTokenProvider
    {
        private IOAuthAccessTokenRepository Repository => IVObjectFactory.GetInstance<IOAuthAccessTokenRepository>();

        public void Create(AuthenticationTokenCreateContext context)
        {
            var expires = context.Ticket.Properties.ExpiresUtc?.UtcDateTime ?? DateTime.UtcNow.AddHours(1);
            var accessToken = Repository.RegisterAuthenticationTicket(new TicketEntry(context.SerializeTicket(), expires));
            context.SetToken(accessToken.AccessToken);
        }

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            Create(context);
            return Task.FromResult(0);
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            if (string.IsNullOrEmpty(context.Token))
            {
                return;
            }
            var accessToken = Repository.GetRegisteredAuthenticationTicket(context.Token);
            if (accessToken == null || accessToken.Expires < DateTime.UtcNow)
            {
                return;
            }
            context.DeserializeTicket(accessToken.AuthTicket);
        }

        public Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            Receive(context);
            return Task.FromResult(0);
        }
    }
}
