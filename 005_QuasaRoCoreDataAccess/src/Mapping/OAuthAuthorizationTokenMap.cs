/*
 * Maps authorization tokens to the OAuthAuthorizationTokens table, keyed on a separate Id instead
 * of the token. The client id and expiry are required.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    class OAuthAuthorizationTokenMap : EntityTypeConfiguration<DbOAuthAuthorizationToken>
    {
        public OAuthAuthorizationTokenMap()
        {
            ToTable("OAuthAuthorizationTokens");
            HasKey(o => o.Id);
            // The token is capped at 30 characters but is neither required nor the key, so this
            // mapping does not stop duplicates.
            Property(o => o.AuthorizationToken).HasMaxLength(30);
            Property(o => o.ClientId).HasMaxLength(255).IsRequired();
            Property(o => o.Expires).IsRequired();
            Property(o => o.RedirectUrl).HasMaxLength(2083);
            Property(o => o.PinCode).HasMaxLength(16);
            // Data has no length limit, while RedirectUrl and PinCode are optional but bounded.
            Property(o => o.Data).IsMaxLength();
        }
    }
}
