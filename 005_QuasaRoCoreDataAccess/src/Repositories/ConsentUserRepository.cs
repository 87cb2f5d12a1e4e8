/*
 * Stores consent users with soft deletion: Delete and DeleteAsync only set the Deleted flag, and
 * the id and list reads and the OData query skip flagged rows. Permanent removal is a separate
 * step. GetNextDeleted finds a flagged user, DeletePermanently removes it only once flagged, and
 * IsDeleteCompleteAsync reports whether the row is gone. Every method opens and disposes its own
 * context, so returned entities are detached from it. Create and update translate a unique-email
 * constraint violation into a domain error, and access tokens are random strings checked for
 * uniqueness before saving.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Lib;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.DataAccess.Repositories
{
	internal class ConsentUserRepository : AuditCrudRepositoryBase<DbConsentUser>, IConsentUserRepository
	{
		public override DbConsentUser GetById(int id)
		{
			using (var ctx = this.CreateContext())
			{
				// Deleted is compared with != true, so a null flag counts as not deleted, just
				// like false.
				return ctx.ConsentUsers.FirstOrDefault(c => c.Id == id && c.Deleted != true);
			}
		}

		public override async Task<DbConsentUser> GetByIdAsync(int id)
		{
			using (var ctx = this.CreateContext())
			{
				return await ctx.ConsentUsers.Where(c => c.Id == id && c.Deleted != true).FirstOrDefaultAsync();
			}
		}

		/// <summary>
		/// Behaves exactly like GetByIdAsync, so soft-deleted users come back as null.
		/// </summary>
		public Task<DbConsentUser> GetAsync(int id)
		{
			return GetByIdAsync(id);
		}

		public override List<DbConsentUser> GetAll()
		{
			using (var ctx = this.CreateContext())
			{
				return ctx.ConsentUsers.Where(c => c.Deleted != true).ToList();
			}
		}

		public override async Task<List<DbConsentUser>> GetAllAsync()
		{
			using (var ctx = this.CreateContext())
			{
				return await ctx.ConsentUsers.Where(c => c.Deleted != true).ToListAsync();
			}
		}

		public override bool Delete(int id)
		{
			// Sets the request's operation description before the flag is written through Update.
			OwinContextObject.Update<RequestOperationContext>(c => { c.Description = "Marked for delete"; });
			// The lookup skips users already flagged, so deleting one twice returns false the
			// second time.
			var consentUser = this.GetById(id);
			if (consentUser == null)
				return false;
			consentUser.Deleted = true;
			this.Update(consentUser);
			return true;
		}

		public virtual void DeletePermanently(int id)
		{
			using (var ctx = this.CreateContext())
			{
				// Find ignores the Deleted flag, so a flagged user is found here even though
				// GetById would hide it.
				var consentUser = ctx.ConsentUsers.Find(id);
				if (consentUser == null)
					return;
				// A user must be soft-deleted first, which makes DeletePermanently the second step
				// after Delete or DeleteAsync.
				if(consentUser.Deleted != true)
					throw new QuasaRoCoreException($"Cannot permanently delete consent user {id} since it's not marked for deletion.");
				ctx.ConsentUsers.Remove(consentUser);
				ctx.SaveChanges();
			}
		}
		
		public override async Task<bool> DeleteAsync(int id)
		{
			OwinContextObject.Update<RequestOperationContext>(c => { c.Description = "Marked for delete"; });
			// The flag is set only if the base update invokes the callback for an existing row. A
			// user already flagged still returns true, unlike the synchronous Delete.
			bool found = false;
			await base.UpdateAsync(id, db =>
			{
				found = true;
				if (db.Deleted == true)
					return false; //Already deleted. Don't change anything
				db.Deleted = true;
				return true;
			});
			return found;
		}


		public override void DeleteAll()
		{
			throw new NotSupportedException("Delete all is not supported");
		}

		public override Task DeleteAllAsync()
		{
			throw new NotSupportedException("Delete all is not supported");
		}
		
		public virtual async Task<DbConsentUser> GetByEmailAsync(string email)
		{
			using (var ctx = this.CreateContext())
			{
				// Both sides are lower-cased, so the match ignores case. This lookup does not
				// filter on the Deleted flag.
				return await ctx.ConsentUsers.Where(u => u.Email.ToLower() == email.ToLower()).FirstOrDefaultAsync();
			}
		}

		public virtual async Task<DbConsentUser> GenerateNewAccessTokenAsync(int userId, DateTimeOffset expires)
		{
			using var ctx = this.CreateContext();
			// Unlike GetById, this lookup also finds users marked deleted.
			var user = await ctx.ConsentUsers.Where(c => c.Id == userId).FirstOrDefaultAsync();
			if (user == null)
				throw new QuasaRoCoreException($"Cannot find user with id {userId}");
			// The loop runs at most three times: retries goes 3 → 2 → 1 → 0, and the loop ends
			// when the pre-decrement reaches 0. Only then is the exception thrown.
			var retries = 3;
			do
			{
				var token = RandomUtil.GetRandomString(50, validCharacters: "abcdefghijklmnopqrstuvwxyz0123456789");
				// The candidate is saved only if no user already holds the same token string.
				var conflict = await ctx.ConsentUsers.Where(u => u.AuthToken == token).FirstOrDefaultAsync();
				if (conflict == null)
				{
					user.AuthToken = token;
					user.AuthTokenExpires = expires;
					await ctx.SaveChangesAsync();
					return user;
				}
			} while (--retries > 0);

			throw new QuasaRoCoreException("Failed to generate an unique auth token");
		}

		public virtual async Task<DbConsentUser> GetByAuthTokenAsync(string authToken)
		{
			using (var ctx = this.CreateContext())
			{
				// The lookup ignores case and returns a match regardless of the expiry time or the
				// Deleted flag.
				return await ctx.ConsentUsers.Where(u => u.AuthToken.ToLower() == authToken.ToLower()).FirstOrDefaultAsync();
			}
		}

		public virtual async Task<ODataResponse<DbConsentUser>> QueryAsync(ODataUriParser parser)
		{
			using (var ctx = this.CreateContext())
			{
				// The base query excludes soft-deleted users and uses AsNoTracking, because
				// results are only read and returned.
				var query = ODataEntityFrameWorkUtil.ApplyParser(ctx.ConsentUsers.AsNoTracking().Where(c => c.Deleted != true), parser, new ODataParserContext<DbConsentUser>()
				{
					OnSelectAndExpandEvaluated = (queryable, propertyInfo) =>
					{
						//When we want to embed the applications in the result we need to join the consentUserAgreements relation since they contain consumerApps which we need
						if (propertyInfo.Name == "ConsentUserAgreements")
							return queryable.Include(a => a.ConsentUserAgreements.Select(cua => cua.ConsentAgreement));
						// For every other expanded property this hook returns null and adds no
						// Include.
						return null;
					},
					OnGenerateEqualsExpression = (parameterExpression, node, constantNode) =>
					{
						// Only equality filters on consentStatus are rewritten here. Other
						// properties get null back from this hook.
						if (node.Property.Name != "consentStatus")
							return null;

						var value = (ODataEnumValue) constantNode.Value;
						var flag = (ConsentUserAgreementStatusFilterFlag) Enum.Parse(typeof(ConsentUserAgreementStatusFilterFlag), value.Value);
						ConsentStatus status;
						switch (flag)
						{
							case ConsentUserAgreementStatusFilterFlag.Accepted:
								status = ConsentStatus.Agreed;
								break;
							case ConsentUserAgreementStatusFilterFlag.WaitingForUserAccept:
								status = ConsentStatus.NotSet;
								break;
							case ConsentUserAgreementStatusFilterFlag.Rejected:
								status = ConsentStatus.Disagreed;
								break;
							case ConsentUserAgreementStatusFilterFlag.WaitingForUserAcceptNewVersion:
								// This flag also matches agreed agreements, but the validity
								// window below narrows them to those that are still valid yet
								// expire soon.
								status = ConsentStatus.Agreed;
								break;
							default:
								throw new NotSupportedException($"Queries for for ConsentUserAgreementStatusFilterFlag {flag} is not supported");
						}

						// Builds ConsentUserAgreements.Any(ca => ca.Status == status) as an
						// expression tree so Entity Framework can translate it to SQL. For
						// example, consentStatus eq Rejected becomes Any(ca => ca.Status ==
						// Disagreed).
						var consentUserAgreements = Expression.Property(parameterExpression, "ConsentUserAgreements");
						var canAcceptStatus = Expression.Constant(status);
						// Picks the Enumerable.Any overload that takes a predicate, the only Any
						// with two parameters.
						var anyMethod = typeof(Enumerable).GetMethods().Single(m => m.Name == "Any" && m.GetParameters().Length == 2);
						var caParam = Expression.Parameter(typeof(DbConsentUserAgreement));
						var hasStatus = Expression.Equal(Expression.Property(caParam, "Status"), canAcceptStatus);
						if (flag == ConsentUserAgreementStatusFilterFlag.WaitingForUserAcceptNewVersion)
						{
							// Requires ValidToDate to fall before now plus SoonSpan and, below,
							// after now. Both bounds use the clock at the moment the filter is
							// built.
							var hasStatusOrGoingToExpireSoon = Expression.LessThan(Expression.Property(caParam, "ValidToDate"), Expression.Constant(DateTimeOffset.UtcNow.Add(AgreementStateExtensions.SoonSpan), typeof(DateTimeOffset?)));
							hasStatus = Expression.And(hasStatus, hasStatusOrGoingToExpireSoon);
							
							var notExpired = Expression.GreaterThan(Expression.Property(caParam, "ValidToDate"), Expression.Constant(DateTimeOffset.UtcNow, typeof(DateTimeOffset?)));
							hasStatus = Expression.And(hasStatus, notExpired);
						}
						var hasPendingConsents = Expression.Lambda<Func<DbConsentUserAgreement, bool>>(hasStatus, caParam);

						return Expression.Call(anyMethod.MakeGenericMethod(typeof(DbConsentUserAgreement)), consentUserAgreements, hasPendingConsents);
					}
				});

				// The response fills only Value.
				return new ODataResponse<DbConsentUser>()
				{
					Value = await query.ToListAsync(),
				};
			}
		}

		public override async Task<DbConsentUser> UpdateAsync(int id, Func<DbConsentUser, bool> updateAction)
		{
			try
			{
				return await base.UpdateAsync(id, updateAction);
			}
			catch (Exception ex)
			{
				//Translate some common exceptions
				var sqlError = ex.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
				// Only constraint violations whose message names UC_Email become
				// ConsentUserAlreadyExists. Anything else is rethrown with its original stack.
				if (sqlError != null)
				{
					if (sqlError.Message.Contains("UC_Email"))
						throw new QuasaRoErrorException(QuasaRoErrorMessage.ConsentUserAlreadyExists);
				}
				throw;
			}
		}

		public override async Task CreateAsync(DbConsentUser item)
		{
			try
			{
				await base.CreateAsync(item);
			}
			catch (Exception ex)
			{
				//Translate some common exceptions
				var sqlError = ex.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
				// Same translation as in UpdateAsync, so a duplicate email on insert surfaces as
				// ConsentUserAlreadyExists.
				if (sqlError != null)
				{
					if (sqlError.Message.Contains("UC_Email"))
						throw new QuasaRoErrorException(QuasaRoErrorMessage.ConsentUserAlreadyExists);
				}
				throw;
			}
		}

		public virtual IList<DbConsentUser> GetByState(ConsentStatus status)
		{
			using (var ctx = this.CreateContext())
			{
				// Starts from the agreements, skips archived consent agreements, and projects to
				// their users. Distinct makes a user with several matching agreements appear once.
				return ctx.ConsentUserAgreements.Where(c => c.Status == status && c.ConsentAgreement.Archived == false).Select(c => c.ConsentUser).Distinct().ToList();
			}
		}

		public virtual async Task<bool> IsDeleteCompleteAsync(int consentUserId)
		{
			using (var ctx = this.CreateContext())
			{
				var user = await ctx.ConsentUsers.FindAsync(consentUserId);
				// A missing row means permanent deletion has finished, so the method returns true.
				if (user == null)
					return true;
				if (user.Deleted != true)
					throw new QuasaRoCoreException($"The consent user {consentUserId} is not marked for deletion");
				// The user is flagged but still stored, so deletion is still pending.
				return false;
			}
		}

		public virtual DbConsentUser GetNextDeleted()
		{
			using (var ctx = this.CreateContext())
			{
				// Returns an arbitrary flagged user, because no ordering is applied. It is meant
				// to feed DeletePermanently one user at a time.
				return ctx.ConsentUsers.FirstOrDefault(c => c.Deleted == true);
			}
		}
	}
}
