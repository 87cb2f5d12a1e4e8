/*
 * Stores and reads publish detail records: Create stamps the record with the current UTC time, and
 * the lookup returns all records for one published media content reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	internal class PublishDetailsRepository : StoreRepositoryBase<DbPublishDetails>, IPublishDetailsRepository
	{
		public override void Create(DbPublishDetails item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			// Overwrites any Date the caller set, so stored dates always come from UTC creation
			// time.
			item.Date = DateTime.UtcNow;

			base.Create(item);
		}

		public virtual IList<DbPublishDetails> GetByPublishedMediaContentReferenceId(string publishedMediaContentReferenceId)
		{
			if (publishedMediaContentReferenceId == null)
			{
				throw new ArgumentNullException(nameof(publishedMediaContentReferenceId));
			}

			using (var ivContext = CreateContext())
			{
				// ToList runs the query before the context is disposed; the result is empty when
				// nothing matches.
				return ivContext.PublishDetails.Where(p => p.PublishedMediaContentReferenceId == publishedMediaContentReferenceId).ToList();
			}
		}
	}
}
