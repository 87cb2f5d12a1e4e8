/*
 * Repairs AuditHistory rows of the MediaItemConsentUserAgreements table whose Key1 is 0 by copying
 * the MediaItemId from the row's JSON data into Key1.
 */
using Microsoft.Owin;
using System;
using System.Linq;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.Web;
using System.Transactions;
using QuasaRo.Core.DataAccess.Mapping;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	internal class FixAuditHistoryOnMissingKey1Patch : IDataPatch
	{
		public int Version
		{
			get { return 83; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			using (var ctx = IVContext.CreateContext())
			{
				// The first pass reads MediaItemId from newData.
				ctx.Database.ExecuteSqlCommand(@"
update AuditHistory SET Key1 = a2.newKey1
FROM auditHistory a1
INNER JOIN  (
    select id, JSON_VALUE(newData,'$.MediaItemId') newKey1 
        from AuditHistory 
        where [Table]='MediaItemConsentUserAgreements' and key1=0 and newData is not null
    ) a2 ON a1.id=a2.id
where a1.[Table] = 'MediaItemConsentUserAgreements' and a1.Key1=0
");
				// The second pass uses oldData and only touches rows whose Key1 is still 0, so a
				// value taken from newData in the first pass is kept.
				ctx.Database.ExecuteSqlCommand(@"
update AuditHistory SET Key1 = a2.newKey1
FROM auditHistory a1
INNER JOIN  (
    select id, JSON_VALUE(oldData,'$.MediaItemId') newKey1 
        from AuditHistory 
        where [Table]='MediaItemConsentUserAgreements' and key1=0 and oldData is not null
    ) a2 ON a1.id=a2.id
where a1.[Table] = 'MediaItemConsentUserAgreements' and a1.Key1=0
select count(1) from AuditHistory where key1=0

");
			}
		}
	}
}
