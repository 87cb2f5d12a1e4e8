/*
 * Entity Framework refresh-token repository in which each method opens its own context from
 * CreateContext and disposes it, so returned entities are not tracked. CreateRefreshToken keeps
 * generating candidate strings and inserting them until an insert does not violate the
 * PK_OAuthRefreshTokens key. Create logs a failure and rethrows it, which is what lets that loop
 * see the DbUpdateException.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Data access implementation for the OAuth Refresh token repository.
	/// </summary>
	internal class OAuthRefreshTokenRepository : IvRepositoryBase, IOAuthRefreshTokenRepository
	{
		/// <summary>
		/// Generates a RefreshToken
		/// </summary>
		public static readonly Func<string> DefaultRefreshTokenGenerator = () => RandomUtil.GetRandomString(20, 0, "abcdefghijklmnopqrstuvwxyz1234567890");

		/// <summary>
		/// Source of candidate strings for CreateRefreshToken; replacing it changes what gets
		/// inserted.
		/// </summary>
		internal Func<string> RefreshTokenGenerator { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OAuthRefreshTokenRepository"/> class.
		/// </summary>
		public OAuthRefreshTokenRepository()
		{
			this.RefreshTokenGenerator = DefaultRefreshTokenGenerator;
		}

		/// <inheritdoc/>
		public virtual void Create(DbOAuthRefreshToken dbOAuthRefreshToken)
		{
			try
			{
				using (var ctx = CreateContext())
				{
					ctx.OAuthRefreshTokens.Add(dbOAuthRefreshToken);
					ctx.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				// The bare throw keeps the original exception and stack, so callers such as
				// CreateRefreshToken can catch DbUpdateException.
				base.ParseAndLogException("Unable to create medatata", ex);
				throw;
			}
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken GetById(string refreshToken)
		{
			using (var ctx = CreateContext())
			{
				// Find looks up the primary key, the RefreshToken string, and returns null when no
				// row has it.
				return ctx.OAuthRefreshTokens.Find(refreshToken);
			}
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken GetByClientAndResourceOwner(string clientIdentity, string resourceOwner)
		{
			using (var ctx = CreateContext())
			{
				// Both sides are lowercased so the match ignores case, like the in-memory
				// repository's lookup.
				return ctx.OAuthRefreshTokens.FirstOrDefault(o =>
						o.ClientIdentity.ToLower() == clientIdentity.ToLower() 
					 && o.ResourceOwner.ToLower() == resourceOwner.ToLower());
			}
		}

		/// <inheritdoc/>
		public virtual DbOAuthRefreshToken CreateRefreshToken(string clientIdentity, string resourceOwner, string data, DateTime? expires)
		{
			// Leaves only by returning the stored token or by a rethrown exception, and it has no
			// attempt limit.
			while (true)
			{
				var refreshToken = this.RefreshTokenGenerator();
				var returnToken = new DbOAuthRefreshToken
				{
					ClientIdentity = clientIdentity,
					ResourceOwner = resourceOwner,
					RefreshToken = refreshToken,
					Data = data,
					Expires = expires
				};

				try
				{
					this.Create(returnToken);
				}
				catch (DbUpdateException dbException)
				{
					var sqlException = dbException.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
					// Only a constraint violation naming PK_OAuthRefreshTokens, meaning the
					// generated string already exists, leads to a new attempt; any other failure
					// propagates.
					if (sqlException?.Message != null && sqlException.Message.Contains("PK_OAuthRefreshTokens"))
					{
						continue;
					}
					throw;
				}

				return returnToken;
			}
		}

		/// <inheritdoc/>
		public virtual void Delete(string clientIdentity, string resourceOwner)
		{
			using (var ctx = CreateContext())
			{
				// Matching rows are loaded and then deleted in one SaveChanges; when nothing
				// matches, nothing is deleted.
				ctx.OAuthRefreshTokens.RemoveRange(ctx.OAuthRefreshTokens.Where(r => r.ClientIdentity == clientIdentity &&
																					   r.ResourceOwner == resourceOwner));
				ctx.SaveChanges();
			}
		}

		/// <inheritdoc/>
		public virtual void Update(DbOAuthRefreshToken oAuthRefreshToken)
		{
			using (var ctx = CreateContext())
			{
				// Attaching and marking the entity Modified writes every column of the row with
				// this key without reading it first. If no such row exists, SaveChanges affects
				// zero rows and Entity Framework throws DbUpdateConcurrencyException.
				ctx.OAuthRefreshTokens.Attach(oAuthRefreshToken);
				ctx.Entry(oAuthRefreshToken).State = EntityState.Modified;
				ctx.SaveChanges();
			}
		}
	}
}
