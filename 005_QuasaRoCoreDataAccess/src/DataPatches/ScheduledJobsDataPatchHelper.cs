/*
 * Applies scheduled job changes through one context. Named jobs are deleted and saved, then each
 * job whose name is not found is added and saved. Passing null for either list skips that step.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class ScheduledJobsDataPatchHelper
	{
		private readonly IList<string> _jobsToRemove;
		private readonly IList<DbScheduledJob> _jobsToAdd;

		public ScheduledJobsDataPatchHelper(IList<DbScheduledJob> jobsToAdd, IList<string> jobsToRemove = null)
		{
			_jobsToAdd = jobsToAdd;
			_jobsToRemove = jobsToRemove;
		}

		public void ApplyPatch()
		{
			using var ctx = IVContext.CreateContext();
			if (_jobsToRemove != null)
			{
				foreach (var jobName in _jobsToRemove)
				{
					var existingJob = ctx.ScheduledJobs.FirstOrDefault(j => j.Name == jobName);
					if (existingJob != null)
					{
						ctx.ScheduledJobs.Remove(existingJob);
					}
				}
				// This save must come first because FirstOrDefault in the add loop queries the
				// database. An unsaved deletion would still be found there, so a job named in both
				// lists would not be re-added.
				ctx.SaveChanges();
			}
			if (_jobsToAdd != null)
			{
				foreach (var dbScheduledJob in _jobsToAdd)
				{
					var existingJob = ctx.ScheduledJobs.FirstOrDefault(j => j.Name == dbScheduledJob.Name);
					if (existingJob == null)
					{
						// When a job's name already exists, the stored row is kept and the new
						// definition is dropped.
						ctx.ScheduledJobs.Add(dbScheduledJob);
					}
				}
				ctx.SaveChanges();
			}

		}
	}
}
