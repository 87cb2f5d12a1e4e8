/*
 * Database-backed authorization-token repository built on CrudRepositoryBase. Before each Create
 * and GetAll it deletes rows whose Expires is in the past with one SQL statement, so GetByToken
 * and GetByPin, which go through GetAll, only see unexpired rows. Create and Update fill a missing
 * expiry, and the static ValidTime and token generator are also used by the in-memory repository.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Data access implementation for the OAuth Authorization token repository
	/// </summary>
	internal class OAuthAuthorizationTokenRepository : CrudRepositoryBase<DbOAuthAuthorizationToken, int>, IOAuthAuthorizationTokenRepository
	{
		/// <summary>
		/// Lifetime of a token; created at 12:00 UTC it expires at 12:10 and is purged by the first
		/// cleanup after that.
		/// </summary>
		internal static readonly TimeSpan ValidTime = TimeSpan.FromMinutes(10);

		/// <inheritdoc />
		public override void Create(DbOAuthAuthorizationToken item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}
			this.CleanupExpiredTokens();
			// Only an unset expiry is filled; a caller-supplied value is kept.
			if (item.Expires == default(DateTime))
			{
				item.Expires = DateTime.UtcNow.Add(ValidTime);
			}
			base.Create(item);
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken GetByToken(string token)
		{
			// Loads every unexpired row and filters in memory, not in SQL.
			return GetAll().FirstOrDefault(t => t.AuthorizationToken == token);
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken GetByPin(string pin)
		{
			return GetAll().FirstOrDefault(t => t.PinCode == pin);
		}

		/// <inheritdoc />
		public override List<DbOAuthAuthorizationToken> GetAll()
		{
			this.CleanupExpiredTokens();
			return base.GetAll();
		}

		private void CleanupExpiredTokens()
		{
			using (var ctx = this.CreateContext())
			{
				// {0} is sent as a SQL parameter; the strict < keeps a row whose Expires equals
				// the current time.
				ctx.Database.ExecuteSqlCommand("DELETE FROM OAuthAuthorizationTokens WHERE Expires<{0}", DateTime.UtcNow);
			}
		}

		/// <inheritdoc />
		public override void Update(DbOAuthAuthorizationToken item)
		{
			// Fills a missing expiry but runs no cleanup, unlike Create.
			if (item.Expires == default(DateTime))
			{
				item.Expires = DateTime.UtcNow.Add(ValidTime);
			}
			base.Update(item);
		}

		internal static string GenerateUniqueAuthorizeToken()
		{
			// A GUID's 16 bytes encode to 24 Base64 characters ending in "==", and the result may
			// contain '+' and '/'.
			return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
		}
	}
}
