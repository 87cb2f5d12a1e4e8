/*
 * Reports one batch job's progress to both the log and the batch job repository, always keyed by
 * the job id fixed at construction. Message and progress updates mark the job in progress. Warn
 * only logs and bumps a counter, and Succeeded later reads that counter to pick the final status
 * and summary text. Failed only logs and writes nothing to the repository.
 */
using System;

using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    internal class BatchJobLogger : IBatchJobLogger
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BatchJobLogger));

        private readonly IBatchJobRepository _batchJobRepository;
        private readonly int _jobId;
        /// <summary>
        /// Counts Warn calls over this logger's lifetime; Succeeded reads it to choose the wording
        /// and the final status.
        /// </summary>
        private uint _warningsIssued;

        public BatchJobLogger(int jobId,
                              IBatchJobRepository batchJobRepository)
        {
            _jobId = jobId;
            _batchJobRepository = batchJobRepository;
        }

        public void UpdateMessage(string message)
        {
            Log.Info($"{_jobId}: {message}");
            // No progress value is passed here, unlike UpdateProgress, but the status is still set
            // to in progress.
            _batchJobRepository.UpdateStatus(_jobId, message, null, BatchJobStatus.Inprogress);
        }

        public void UpdateProgress(
            int progress,
            string message)
        {
            Log.Info($"{_jobId}:{progress}%: {message}");
            _batchJobRepository.UpdateStatus(_jobId, message, progress, BatchJobStatus.Inprogress);
        }

        public void Failed(string message, Exception exception)
        {
            Log.Error($"Batch Job with id {_jobId} failed. {message}", exception);
        }

        public void Warn(string message, Exception exception)
        {
            _warningsIssued++;
            Log.Warn($"Batch Job with id {_jobId} issued a warning, will continue. {message}", exception);
        }

        public void Succeeded(string message)
        {
            // With 2 warnings and message "x" this builds "Job succeeded with 2 warnings", a
            // newline, then "x"; with no warnings it is just "Job succeeded", the newline and "x".
            message = "Job succeeded" + (_warningsIssued > 0 ? " with " + _warningsIssued + " warnings" : "")
                      + Environment.NewLine + message;
            Log.Info($"{_jobId}:{100}%: {message}");
            // A single warning is enough to turn the final status into DoneWithWarnings, which is
            // stored together with progress 100.
            BatchJobStatus status = (_warningsIssued > 0) ? BatchJobStatus.DoneWithWarnings : BatchJobStatus.Done;
            _batchJobRepository.UpdateStatus(_jobId, message, 100, status);
        }

        public void UpdateConfig(string configuration)
        {
            _batchJobRepository.UpdateConfig(_jobId, configuration);
        }
    }
}
