/*
 * Job scheduling contract whose Start takes an OWIN IAppBuilder.
 */
using Owin;

namespace QuasaRo.Core.Service.Jobs
{
    public interface IScheduledJobHelper
    {
        void SetJobs();

        void Start(IAppBuilder app);
    }
}
