/*
 * Keeps access tokens only in process memory, in a static dictionary shared by every instance, so
 * tokens vanish on restart and are not seen by other processes. Registration stores a new random
 * token of lower-case letters and digits. Lookups return live tokens and drop expired ones when
 * they are read, and unregistering removes the entry.
 */
using QuasaRo.Common.Lib;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Concurrent;
using System;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class OAuthAccessTokenReadOnlyRepository : IOAuthAccessTokenRepository
    {
        private static readonly ConcurrentDictionary<string, DbOAuthAccessToken> AuthenticationTickets = new ConcurrentDictionary<string, DbOAuthAccessToken>();

        public virtual DbOAuthAccessToken RegisterAuthenticationTicket(TicketEntry ticketEntry)
        {
            string newToken;
            DbOAuthAccessToken newTokenObject;
            // Loops until an unused token is stored. A fresh string is drawn when the candidate
            // already exists, or when TryAdd loses to another thread adding the same key.
            while (true)
            {
                newToken = RandomUtil.GetRandomString(20, 0, "abcdefghijklmnopqrstuvwxyz1234567890");
                if (!AuthenticationTickets.ContainsKey(newToken))
                {
                    newTokenObject = new DbOAuthAccessToken(newToken, ticketEntry.AuthTicket, ticketEntry.Expires);
                    if (AuthenticationTickets.TryAdd(newToken, newTokenObject))
                        break;
                }
            }
            return newTokenObject;
        }

        public virtual DbOAuthAccessToken GetRegisteredAuthenticationTicket(string accessToken)
        {
            if (AuthenticationTickets.ContainsKey(accessToken))
            {
                DbOAuthAccessToken accessTokenObject;
                if (AuthenticationTickets.TryGetValue(accessToken, out accessTokenObject))
                {
                    // Expiry is checked only here, on read, so an expired token that is never
                    // looked up again stays in the dictionary.
                    if (accessTokenObject.Expires < DateTime.UtcNow)
                    {
                        // Token has expired, try to remove it and return null
                        AuthenticationTickets.TryRemove(accessToken, out accessTokenObject);
                        return null;
                    }
                    else
                    {
                        return accessTokenObject;
                    }

                }
            }
            return null;
        }

        public virtual void UnregisterAccessToken(string accessToken)
        {
            // Removing a token that is absent does nothing.
            AuthenticationTickets.TryRemove(accessToken, out var _);
        }

        public IRepositoryFactory RepositoryFactory { get; set; }
    }
}
