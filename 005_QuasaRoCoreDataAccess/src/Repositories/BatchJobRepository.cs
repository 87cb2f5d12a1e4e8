using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class BatchJobRepository : IvRepositoryBase, IBatchJobRepository
    {
        public virtual void Create(DbBatchJob job)
        {
            using (var context = CreateContext())
            {
                context.BatchJobs.Add(job);
                context.SaveChanges();
            }
        }

        /// <summary>Gets all batch jobs of the given type.</summary>
        /// <typeparam name="T">The type of jobs to find.</typeparam>
        /// <param name="status">
        /// Optional status. If null, all jobs are returned. If specified, only jobs with matching status are returned, all
        /// other are skipped.
        /// </param>
        /// <returns>A list of all matching batch jobs, or an empty list.</returns>
        public virtual IList<DbBatchJob> GetJobs<T>(BatchJobStatus? status) where T : Core.Jobs.IBatchJob
        {
            // Jobs are matched by the type name without assembly qualification, so the same job
            // class still matches after an assembly version change.
            return GetJobs(status, typeof(T).AssemblyUnqualifiedName());
        }

        public virtual DbBatchJob GetLatestJob<T>()
            where T : Core.Jobs.IBatchJob
        {
            string type = typeof(T).AssemblyUnqualifiedName();

            using (IVContext context = CreateContext())
            {
                return
                    context.BatchJobs.AsNoTracking()
                        .Where(j => j.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(j => j.LastUpdated)
                        .FirstOrDefault();
            }
        }

        public virtual IList<DbBatchJob> GetJobs(BatchJobStatus? status, string type)
        {
            using (var context = CreateContext())
            {
                IQueryable<DbBatchJob> jobs = context.BatchJobs.AsNoTracking().AsQueryable();

                if (status != null)
                {
                    // BatchJobStatus.New = 0, so filtering with if the job status value is a bit flag doesn't work
                    if (status.Value == BatchJobStatus.New)
                    {
                        jobs = jobs.Where(j => j.Status == BatchJobStatus.New);
                    }
                    else
                    {
                        // A non-New status is treated as a bit mask, so passing combined flags
                        // returns jobs whose status shares any of those bits.
                        jobs = jobs.Where(j => (j.Status & status.Value) > 0);
                    }
                }

                // A null type means jobs of every type are returned.
                if (type != null)
                {
                    jobs = jobs.Where(j => j.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
                }

                // The entities are not tracked, so changes made to them are never saved through
                // this context.
                return jobs.ToList();
            }
        }

        /// <summary>Updates the progress and status of the job with the given integer id.</summary>
        /// <param name="id">The identifier of the job. If it doesn't exist, <see cref="ArgumentException" /> is thrown.</param>
        /// <param name="message">Error message, or null.</param>
        /// <param name="progress">
        /// From 0 to 100 (percent). If null then current progress will not be overwritten by this call.
        /// </param>
        /// <param name="status">
        /// New status. If null then current status will not be overwritten by this call.
        /// When setting <see cref="BatchJobStatus.Running" />, <see cref="DbBatchJob.Started" /> is set to <see cref="DateTime.UtcNow" />
        /// if it's null.
        /// </param>
        public virtual void UpdateStatus(int id, string message, int? progress, BatchJobStatus? status)
        {
            using (var context = CreateContext())
            {
                DbBatchJob job = context.BatchJobs.Find(id);
                if (job == null)
                {
                    throw new ArgumentException($"Cannot find BatchJob with id {id}", nameof(id));
                }

                if (progress != null)
                {
                    job.Progress = progress.Value;
                }
                if (status != null)
                {
                    job.Status = status.Value;
                }

                // The message is always overwritten, so passing null clears any earlier error
                // message.
                job.Message = message;

                // This runs after the status assignment, so the job counts as running if it was
                // already Running or was just set to Running. Started is set only the first time,
                // and later restarts keep the original start time.
                if ((job.Started == null) && (job.Status == BatchJobStatus.Running))
                {
                    job.Started = DateTime.UtcNow;
                }

                job.LastUpdated = DateTime.UtcNow;

                context.SaveChanges();
            }
        }

        public virtual IList<string> GetJobTypes()
        {
            using (var context = CreateContext())
            {
                // Each distinct Type value is returned once, in the order the database gives them.
                return context.BatchJobs.GroupBy(m => m.Type).Select(g =>g.Key).ToList();
            }
        }

        public virtual void UpdateConfig(int id, string config)
        {
            using (var context = CreateContext())
            {
                DbBatchJob job = context.BatchJobs.Find(id);
                if (job == null)
                {
                    throw new ArgumentException($"Cannot find BatchJob with id {id}", nameof(id));
                }
                
                // The whole configuration string is replaced, and null clears it.
                job.Configuration = config;

                context.SaveChanges();
            }
        }
    }
}
