/*
 * Client side of the scheduled job service. It lists jobs by calling the inherited Post with the
 * GetJobs operation name and no payload, typed as a list of ScheduledJob.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class ScheduledJobServiceClientProxy : ServiceClientProxyBase, IScheduledJobService
    {
        public ScheduledJobServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<ScheduledJob> GetJobs()
        {
            return Post<IList<ScheduledJob>>("GetJobs");
        }
    }
}
