using Newtonsoft.Json;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Jobs
{
    /// <summary>
    /// Base of the batch jobs: the configuration travels as JSON in the job's database row, which
    /// the batch job runner reads back through ReadConfig before Execute.
    /// </summary>
    public abstract class BatchJob<TConfiguration> : IBatchJob
    {
        public int JobId { get; set; }

        public TConfiguration Configuration { get; set; }

        /// <summary>
        /// A null or empty configuration leaves Configuration at its default.
        /// </summary>
        public virtual void ReadConfig(string configuration)
        {
            Configuration = string.IsNullOrEmpty(configuration)
                ? default(TConfiguration)
                : JsonConvert.DeserializeObject<TConfiguration>(configuration);
        }

        public virtual string SerializeConfiguration()
        {
            return JsonConvert.SerializeObject(Configuration);
        }

        /// <summary>
        /// A new, queued job row for this job type and its configuration; the batch job runner
        /// picks up queued rows.
        /// </summary>
        public DbBatchJob SerializeToNewDbBatchJob()
        {
            return new DbBatchJob
            {
                Type = GetType().AssemblyUnqualifiedName(),
                Configuration = SerializeConfiguration(),
                Status = BatchJobStatus.Queued
            };
        }

        public abstract string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken);
    }
}
