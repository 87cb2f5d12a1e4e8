/*
 * Stores access tokens in the OAuthAccessTokens table, opening one context per call. Registration
 * inserts a row keyed by a random string of lower-case letters and digits. Lookups find a row by
 * that string, and unregistering deletes the row if it is present.
 */
using QuasaRo.Common.Lib;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class OAuthAccessTokenRepository : IvRepositoryBase, IOAuthAccessTokenRepository
    {
        public virtual DbOAuthAccessToken RegisterAuthenticationTicket(TicketEntry ticketEntry)
        {
            using (var context = CreateContext())
            {
                var newToken = RandomUtil.GetRandomString(20, 0, "abcdefghijklmnopqrstuvwxyz1234567890");

                var accessToken = new DbOAuthAccessToken(newToken, ticketEntry.AuthTicket, ticketEntry.Expires);

                context.OAuthAccessTokens.Add(accessToken);
                context.SaveChanges();

                return accessToken;
            }
        }

        public virtual DbOAuthAccessToken GetRegisteredAuthenticationTicket(string accessToken)
        {
            using (var context = CreateContext())
            {
                // Each lookup first deletes every expired row in the table, judged by the database
                // server's UTC clock, so the Find below does not return an expired token.
                context.Database.ExecuteSqlCommand("DELETE FROM OAuthAccessTokens WHERE Expires < GETUTCDATE()");

                return context.OAuthAccessTokens.Find(accessToken);
            }
        }

        public virtual void UnregisterAccessToken(string accessToken)
        {
            using (var context = CreateContext())
            {
                var existing = context.OAuthAccessTokens.Find(accessToken);
                // Unknown tokens are ignored without error, and nothing is saved.
                if (existing == null)
                    return;

                context.OAuthAccessTokens.Remove(existing);
                context.SaveChanges();
            }
        }
    }
}
