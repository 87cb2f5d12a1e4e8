/*
 * Batch job that simulates a storage move: it reports progress once a second for 90 steps,
 * checking cancellation each step, then always throws QuasaRoException, so it never completes
 * successfully.
 */
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    public class TestBatchJob : BatchJob<MoveDataFromStorageToAnotherStorageBatchJobConfiguration>
    {
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {
            var i = 0;
            do
            {
                i++;
                cancellationToken.ThrowIfCancellationRequested(); 
                Thread.Sleep(1000);
                // Configuration may be null; the null-conditional reads then print empty storage
                // ids.
                logger.UpdateProgress(i, $"some message moving data from {this.Configuration?.FromMediaStorageId} to {this.Configuration?.ToMediaStorageId} ");
            }while (i < 90);

            throw new QuasaRoException($"Move data from storage {this.Configuration?.FromMediaStorageId} to {this.Configuration?.ToMediaStorageId} failed since it's not implemented yet.");
        }
    }
}
