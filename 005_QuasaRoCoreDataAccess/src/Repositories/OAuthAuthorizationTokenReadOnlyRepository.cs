using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Data access implementation for the OAuth Authorization token repository
	/// </summary>
	internal class OAuthAuthorizationTokenReadOnlyRepository : IOAuthAuthorizationTokenRepository
	{
		/// <summary>
		/// Static, so tokens outlive any single repository instance and DeleteAll clears them for
		/// all instances.
		/// </summary>
		private static readonly ConcurrentDictionary<int, DbOAuthAuthorizationToken> Tokens = new ConcurrentDictionary<int, DbOAuthAuthorizationToken>();

		/// <summary>
		/// Shared Id counter; Interlocked.Increment makes the first generated Id 1, then 2, and so
		/// on. Ids supplied by callers do not advance it.
		/// </summary>
		private static int nextId;

		public IRepositoryFactory RepositoryFactory
		{
			get;
			set;
		}

		/// <inheritdoc />
		public virtual void Create(DbOAuthAuthorizationToken item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			// Unlike the database repository, any Expires or AuthorizationToken the caller set is
			// overwritten here, with the expiry always ten minutes from now.
			item.Expires = DateTime.UtcNow.Add(OAuthAuthorizationTokenRepository.ValidTime);
			item.AuthorizationToken = OAuthAuthorizationTokenRepository.GenerateUniqueAuthorizeToken();
			// An Id left at 0 is given the next number; TryAdd fails when the Id is already
			// present, so two items with the same Id cannot both be stored.
			if (item.Id == 0)
			{
				item.Id = Interlocked.Increment(ref nextId);
			}
			if (!Tokens.TryAdd(item.Id, item))
			{
				throw new ApplicationException("Failed to create token");
			}
		}

		/// <inheritdoc />
		public virtual Task CreateAsync(DbOAuthAuthorizationToken item)
		{
			// Exceptions from Create, including ArgumentNullException, come back as a faulted Task
			// instead of being thrown, so callers see them when they await.
			try
			{
				this.Create(item);
				return Task.FromResult(0);
			}
			catch (Exception ex)
			{
				return Task.FromException(ex);
			}
		}

		/// <inheritdoc />
		public virtual bool Delete(int id)
		{
			DbOAuthAuthorizationToken succ;
			// Returns false when no token has this Id.
			return Tokens.TryRemove(id, out succ);
		}

		/// <inheritdoc />
		public virtual Task<bool> DeleteAsync(int id)
		{
			return Task.FromResult(this.Delete(id));
		}

		/// <inheritdoc />
		public virtual void DeleteAll()
		{
			Tokens.Clear();
		}

		/// <inheritdoc />
		public virtual Task DeleteAllAsync()
		{
			try
			{
				this.DeleteAll();
				return Task.FromResult(0);
			}
			catch (Exception ex)
			{
				return Task.FromException(ex);
			}
		}

		/// <inheritdoc />
		public virtual List<DbOAuthAuthorizationToken> GetAll()
		{
			// Returns a new list, so later adds or removes in the store do not change it.
			return Tokens.Values.ToList();
		}

		/// <inheritdoc />
		public virtual Task<List<DbOAuthAuthorizationToken>> GetAllAsync()
		{
			return Task.FromResult(Tokens.Values.ToList());
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken GetByToken(string token)
		{
			// Linear scan over all tokens; returns null when none matches, and which match is
			// returned when several share a token is not defined.
			return Tokens.Values.FirstOrDefault(t => t.AuthorizationToken == token);
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken GetByPin(string pin)
		{
			return Tokens.Values.FirstOrDefault(t => t.PinCode == pin);
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken GetById(int id)
		{
			DbOAuthAuthorizationToken t;
			// A missing Id gives null rather than an exception.
			if (!Tokens.TryGetValue(id, out t))
			{
				return null;
			}
			return t;
		}

		/// <inheritdoc />
		public virtual Task<DbOAuthAuthorizationToken> GetByIdAsync(int id)
		{
			return Task.FromResult(this.GetById(id));
		}

		/// <inheritdoc />
		public virtual void Update(DbOAuthAuthorizationToken item)
		{
			// All four update methods throw; UpdateAsync throws directly instead of returning a
			// faulted Task as CreateAsync does.
			throw new NotSupportedException("Update is not supported");
		}

		/// <inheritdoc />
		public virtual Task UpdateAsync(DbOAuthAuthorizationToken item)
		{
			throw new NotSupportedException("UpdateAsync is not supported");
		}

		/// <inheritdoc />
		public virtual DbOAuthAuthorizationToken Update(int id, Func<DbOAuthAuthorizationToken, bool> updateAction)
		{
			throw new NotSupportedException("Update is not supported");
		}

		/// <inheritdoc />
		public virtual Task<DbOAuthAuthorizationToken> UpdateAsync(int id, Func<DbOAuthAuthorizationToken, bool> updateAction)
		{
			throw new NotSupportedException("UpdateAsync is not supported");
		}
	}
}
