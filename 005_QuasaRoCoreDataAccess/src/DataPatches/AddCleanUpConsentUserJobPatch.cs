/*
 * Data patch version 86 registers the CleanUpConsentUserJob by its assembly-qualified type name
 * through ScheduledJobsDataPatchHelper.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddCleanUpConsentUserJobPatch : IDataPatch
  {
    public int Version => 86;
    public void Apply(IDataPatchLogger logger)
    {
      var jobHelper = new ScheduledJobsDataPatchHelper(new List<DbScheduledJob>()
      {
        new DbScheduledJob("CleanUpConsentUserJob", "QuasaRo.Core.Service.Jobs.CleanUpConsentUserJob,QuasaRo.Core.Service", 24 * 60)
      }, null);
      jobHelper.ApplyPatch();
    }
  }
}
