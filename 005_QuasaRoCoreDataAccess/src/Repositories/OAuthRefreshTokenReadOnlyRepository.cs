/*
 * In-memory refresh-token repository keyed by the RefreshToken string in a static
 * ConcurrentDictionary shared by all instances. Create requires a non-empty RefreshToken and
 * rejects duplicates. CreateRefreshToken builds a token from one generated string and throws if
 * that string is taken, without retrying. Update inserts or replaces, and Delete removes every
 * entry for a client and owner pair.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Data access implementation for the OAuth Refresh token repository.
	/// </summary>
	internal class OAuthRefreshTokenReadOnlyRepository : IOAuthRefreshTokenRepository
	{
		private static ConcurrentDictionary<string, DbOAuthRefreshToken> Tokens = new ConcurrentDictionary<string, DbOAuthRefreshToken>();

		/// <inheritdoc />
		public IRepositoryFactory RepositoryFactory
		{
			get;
			set;
		}

		/// <summary>
		/// Settable so the string source can be replaced; the constructor sets it to the database
		/// repository's default generator.
		/// </summary>
		internal Func<string> RefreshTokenGenerator { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OAuthRefreshTokenReadOnlyRepository"/> class.
		/// </summary>
		public OAuthRefreshTokenReadOnlyRepository()
		{
			this.RefreshTokenGenerator = OAuthRefreshTokenRepository.DefaultRefreshTokenGenerator;
		}

		/// <inheritdoc/>
		public virtual void Create(DbOAuthRefreshToken dbOAuthRefreshToken)
		{
			if (dbOAuthRefreshToken == null)
			{
				throw new ArgumentNullException(nameof(dbOAuthRefreshToken));
			}
			if (String.IsNullOrEmpty(dbOAuthRefreshToken.RefreshToken))
			{
				throw new ArgumentException("Supplied token is missing RefreshToken");
			}

			if (!Tokens.TryAdd(dbOAuthRefreshToken.RefreshToken, dbOAuthRefreshToken))
			{
				throw new ApplicationException("Failed to add refreshtoken");
			}
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken CreateRefreshToken(string clientIdentity, string resourceOwner, string data, DateTime? expires)
		{
			// Only one string is generated; a collision throws instead of being retried as in
			// OAuthRefreshTokenRepository.
			var refreshToken = this.RefreshTokenGenerator();
			var returnToken = new DbOAuthRefreshToken
			{
				ClientIdentity = clientIdentity,
				ResourceOwner = resourceOwner,
				RefreshToken = refreshToken,
				Data = data,
				Expires = expires
			};

			if (Tokens.TryAdd(refreshToken, returnToken)) return returnToken;
			throw new ApplicationException("Failed to add refreshtoken");
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken GetByClientAndResourceOwner(string clientIdentity, string resourceOwner)
		{
			// Compares both fields case-insensitively by current culture; two nulls count as
			// equal, and which entry is returned when several match is not defined.
			return Tokens.Values.FirstOrDefault(t => 
				string.Equals(t.ClientIdentity,clientIdentity, StringComparison.CurrentCultureIgnoreCase) 
				&& String.Equals(t.ResourceOwner, resourceOwner, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken GetById(string refreshToken)
		{
			// A null key makes ConcurrentDictionary throw ArgumentNullException; a missing key
			// gives null.
			if (Tokens.TryGetValue(refreshToken, out var token))
			{
				return token;
			}
			return null;
		}

		/// <inheritdoc/>
		public virtual void Update(DbOAuthRefreshToken oAuthRefreshToken)
		{
			if (oAuthRefreshToken == null)
			{
				throw new ArgumentNullException(nameof(oAuthRefreshToken));
			}
			if (String.IsNullOrEmpty(oAuthRefreshToken.RefreshToken))
			{
				throw new ArgumentException("Supplied token is missing RefreshToken");
			}

			// Adds the token or replaces any entry under the same key, so unlike Create it never
			// fails on a duplicate.
			Tokens.AddOrUpdate(oAuthRefreshToken.RefreshToken, oAuthRefreshToken, (id, token) => oAuthRefreshToken);
		}

		/// <inheritdoc/>
		public virtual void Delete(string clientIdentity, string resourceOwner)
		{
			// Matches exactly and case-sensitively, unlike GetByClientAndResourceOwner. Keys are
			// collected first, so an entry added after this query is not removed.
			var itemsOld = Tokens.Where(t => t.Value.ClientIdentity == clientIdentity
			                                               && t.Value.ResourceOwner == resourceOwner).Select(p=>p.Key).ToList();
			foreach (var id in itemsOld)
			{
				// A key already removed by another thread is skipped without error.
				Tokens.TryRemove(id, out _);
			}
		}
	}
}
