/*
 * Data patch version 87 registers the SynchronizePlayVideoDataJob by type name, with a cron
 * schedule, through ScheduledJobsDataPatchHelper.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddSynchronizePlayVideoDataJobPatch : IDataPatch
  {
    public int Version => 87;

    /// <summary>
    /// In five-field cron, "0 0 31 2 *" means midnight on February 31, a date that never occurs, so
    /// this schedule never fires.
    /// </summary>
    private readonly List<DbScheduledJob> _list = new List<DbScheduledJob>(1)
    {
      new DbScheduledJob()
        {Name = "SynchronizePlayVideoDataJob", Type = "QuasaRo.Core.Lantavan.Play.Jobs.SynchronizePlayVideoDataJob,QuasaRo.Core.Lantavan.Play", Cron = "0 0 31 2 *"},
    };
    /// <summary>
    /// Apply is implemented explicitly, so it can only be called through an IDataPatch reference.
    /// </summary>
    void IDataPatch.Apply(IDataPatchLogger logger)
    {
      var jobHelper = new ScheduledJobsDataPatchHelper(_list, null);
      jobHelper.ApplyPatch();
    }
  }
}
