using System;
using System.Linq;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal static class IvContextExtensions
    {
        public static  IQueryable<DbVault> AvailableVaults(this IVContext ctx)
        {
            // round to next full minute. Otherwise Entity Framework will add the milliseconds and seconds to the
            // SQL and will be unable to cache the query, resulting in performance issues.
            var limit = DateTime.UtcNow.RoundUp(TimeSpan.FromMinutes(1));
            // Vaults whose DeletedDate is still in the future count as available, so a scheduled
            // deletion keeps a vault visible until that time.
            return ctx.Vaults.Where(v => v.DeletedDate == null || v.DeletedDate > limit);
        }
    }
}
