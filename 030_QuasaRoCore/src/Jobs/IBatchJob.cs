/*
 * Batch job with an id, a string configuration, and an Execute that takes a logger and
 * cancellation token and returns a string.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Jobs
{
    public interface IBatchJob
    {
        int JobId { get; set; }

        void ReadConfig(string configuration);

        string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken);
    }
}
