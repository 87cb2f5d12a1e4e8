/*
 * Receives from a job's Execute its int progress with a message, warnings, failures, messages and
 * updated configuration.
 */
using System;

namespace QuasaRo.Core.Jobs
{
    public interface IBatchJobLogger
    {
        void UpdateProgress(int progress, string message);

        void Failed(string message, Exception exception);

        void Warn(string message, Exception exception);

        void UpdateConfig(string configuration);

        void UpdateMessage(string message);
    }
}
