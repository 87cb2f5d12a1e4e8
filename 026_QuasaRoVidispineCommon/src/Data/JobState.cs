/*
 * Lists the states a job can report: pending, succeeded, failed or unknown.
 */
using Newtonsoft.Json;

namespace QuasaRo.Vidispine.Common.Data
{
    public enum JobState
    {
        Pending,
        Success,
        Failed,
        Unknown
    }
}
