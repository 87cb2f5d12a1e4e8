/*
 * Configures how Entity Framework stores refresh tokens in the OAuthRefreshTokens table, using the
 * token string itself as the primary key, capped at 20 characters, and requiring a client identity
 * and a resource owner.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {

	internal class OAuthRefreshTokenMap : EntityTypeConfiguration<DbOAuthRefreshToken> {
		
		public OAuthRefreshTokenMap() {

			ToTable("OAuthRefreshTokens");

			HasKey(m => m.RefreshToken);

			Property(m => m.RefreshToken)
				.HasMaxLength(20);

			Property(m => m.ClientIdentity)
				.HasMaxLength(255)
				.IsRequired();

			Property(m => m.ResourceOwner)
				.HasMaxLength(256)
				.IsRequired();

			Property(m => m.Data)
				.IsMaxLength();

			// Expires may be null, so a row can be stored with no expiry value.
			Property(m => m.Expires).IsOptional();
		}
	}
}
