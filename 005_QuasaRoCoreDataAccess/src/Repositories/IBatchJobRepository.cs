using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines jobs repository.
    /// </summary>
    public interface IBatchJobRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Creates new entity into database.
        /// </summary>
        /// <param name="job">Entity to create.</param>
        void Create(DbBatchJob job);

        /// <summary>
        /// Gets jobs of specified type.
        /// </summary>
        /// <typeparam name="T">Type of the jobs to return.</typeparam>
        /// <param name="status">Status filter.</param>
        /// <returns>Jobs matching the filter.</returns>
        IList<DbBatchJob> GetJobs<T>(BatchJobStatus? status)
            where T : IBatchJob;

        /// <summary>
        /// Latest stored job of the given job type; gets no status filter, unlike GetJobs.
        /// </summary>
        DbBatchJob GetLatestJob<T>()
            where T : IBatchJob;

        /// <summary>
        /// Updates current batch job progress status.
        /// </summary>
        /// <param name="id">Batch job ID</param>
        /// <param name="message">New status info <see cref="DbBatchJob.StatusInfo"/></param>
        /// <param name="progress">New progress <see cref="DbBatchJob.Percentage"/></param>
        /// <param name="status">New status <see cref="DbBatchJob.Status"/></param>
        void UpdateStatus(int id, string message, int? progress, BatchJobStatus? status);

        /// <summary>
        /// Non-generic lookup: the job type is given as a string, matching the values from
        /// GetJobTypes; a null status adds no status filter.
        /// </summary>
        IList<DbBatchJob> GetJobs(BatchJobStatus? status, string type);

        /// <summary>
        /// Distinct job type names that have stored jobs, usable as the type filter above.
        /// </summary>
        IList<string> GetJobTypes();

        /// <summary>
        /// Replaces the stored configuration string of a single job by id.
        /// </summary>
        void UpdateConfig(int id, string config);
    }
}
