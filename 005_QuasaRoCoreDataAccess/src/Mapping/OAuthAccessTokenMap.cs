/*
 * Maps access tokens to the OAuthAccessTokens table. The token value itself is the key, so each
 * value is stored once, and the ticket and expiry are required.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class OAuthAccessTokenMap : EntityTypeConfiguration<DbOAuthAccessToken>
    {
        public OAuthAccessTokenMap()
        {
            ToTable("OAuthAccessTokens");
            HasKey(m => m.AccessToken);
            Property(te => te.AuthTicket).IsRequired();
            Property(te => te.Expires).IsRequired();
        }
    }
}
