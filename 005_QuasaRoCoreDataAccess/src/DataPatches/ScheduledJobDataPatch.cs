/*
 * Updates the scheduled job table. It passes a list of job names to delete and a list of job
 * definitions to add to ScheduledJobsDataPatchHelper, which removes jobs first and then adds each
 * one whose name is not present.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	class ScheduledJobDataPatch : IDataPatch
	{
		/// <summary>
		/// CleanUpJob, StoreMediaJob and ProcessQueuedOperationsJob appear in both lists. Their
		/// stored rows are therefore deleted and recreated from the definitions below rather than
		/// kept as they were.
		/// </summary>
		private readonly IList<string> _jobNamesToRemove = new[] { "CleanUpJob", "StoreMediaJob", "StoreMediaJobV2", "ProcessQueuedOperationsJob", "ProcessSearchIndexQueueJob", "QuasaRoServiceHostJob", "LoadBalanceServiceJob", "FileWatcherJob" };
		/// <summary>
		/// Each job is built from a name, an assembly-qualified type name and a number.
		/// </summary>
		private readonly IList<DbScheduledJob> _jobsToAdd = new[]
		{
			new DbScheduledJob("ContentHashJob", "QuasaRo.Core.Service.Jobs.ContentHashJob,QuasaRo.Core.Service", 60),
			new DbScheduledJob("BatchJobExecutingJob", "QuasaRo.Core.Service.Jobs.BatchJobExecutingJob,QuasaRo.Core.Service", 10),
			new DbScheduledJob("RegenerateMediaJob", "QuasaRo.Core.Service.Jobs.RegenerateMediaJob,QuasaRo.Core.Service", 10),
			new DbScheduledJob("ProcessQueuedOperationsJob", "QuasaRo.Core.Service.Jobs.ProcessQueuedOperationsJob,QuasaRo.Core.Service", 240),
			new DbScheduledJob("CleanUpJob", "QuasaRo.Core.Service.Jobs.CleanUpJob,QuasaRo.Core.Service", 1440),
			new DbScheduledJob("StoreMediaJob", "QuasaRo.Core.Service.Jobs.StoreMediaJob,QuasaRo.Core.Service", 10)
		};

		public int Version => 69;

		public void Apply(IDataPatchLogger logger)
		{
			var jobsDataPatch = new ScheduledJobsDataPatchHelper(_jobsToAdd, _jobNamesToRemove);
			jobsDataPatch.ApplyPatch();
		}
	}
}
