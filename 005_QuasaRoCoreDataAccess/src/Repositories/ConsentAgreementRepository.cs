/*
 * Loads consent agreements together with their Files and locks batches of them. Each method opens
 * its own context and disposes it before returning. Locking first reads the still-unlocked ids,
 * then updates each one through the base UpdateAsync.
 */
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
	internal class ConsentAgreementRepository
		: AuditCrudRepositoryBase<DbConsentAgreement>, IConsentAgreementRepository
	{
		#region Base Impl

		/// <inheritdoc />
		public override DbConsentAgreement GetById(int id)
		{
			using (IVContext ctx = CreateContext())
			{
				// Include fetches Files in the same query, so the entity already carries them
				// after the context is disposed at the end of the using block.
				DbConsentAgreement entity = ctx.ConsentAgreements
					.Where(c => c.Id == id)
					.Include(c => c.Files)
					.FirstOrDefault();
				return entity;
			}
		}

		public override async Task<DbConsentAgreement> GetByIdAsync(int id)
		{
			using (IVContext ctx = CreateContext())
			{
				DbConsentAgreement entity = await ctx.ConsentAgreements
					.Where(c => c.Id == id)
					.Include(c => c.Files)
					.FirstOrDefaultAsync();
				return entity;
			}
		}

		public override List<DbConsentAgreement> GetAll()
		{
			using (IVContext ctx = CreateContext())
			{
				return ctx.ConsentAgreements.Include(c => c.Files).ToList();
			}
		}

		public override async Task<List<DbConsentAgreement>> GetAllAsync()
		{
			using (IVContext ctx = CreateContext())
			{
				return await ctx.ConsentAgreements.Include(c => c.Files).ToListAsync();
			}
		}
		#endregion

		public virtual async Task<bool> EnsureLockedAsync(List<int> ids)
		{
			using (IVContext ctx = CreateContext())
			{
				// Only ids that are still unlocked are read. Example: ids [1,2,3] with 2 already
				// locked gives [1,3], while an empty input gives an empty list.
				List<int> entityIds = await ctx.ConsentAgreements
					.Where(c => ids.Contains(c.Id) && c.Locked == false)
					.Select(c => c.Id)
					.ToListAsync();

				if (!entityIds.Any()) return false;

				bool changed = false;
				foreach (int entityId in entityIds)
				{
					await UpdateAsync(
						entityId,
						ca =>
						{
							// The copy is checked again because the row may have been locked since
							// the query above. Returning false then leaves changed as it was.
							if (ca.Locked) return false;
							ca.Locked = true;
							changed = true;
							return true;
						});
				}

				return changed;
			}

		}
	}
}
