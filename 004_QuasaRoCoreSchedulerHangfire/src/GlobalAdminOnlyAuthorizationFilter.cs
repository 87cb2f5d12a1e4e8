/*
 * Controls access to the Hangfire dashboard. Anonymous users are refused. Any signed-in user
 * passes while the database version is 0 or setup is incomplete. After that, only users in the
 * global Administrator role pass.
 */
using System.Web;
using Hangfire.Dashboard;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Scheduler.Hangfire
{
    public class GlobalAdminOnlyAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context)
        {
            if (!HttpContext.Current.User.Identity.IsAuthenticated)
            {
                return false;
            }

            var statusService = IVObjectFactory.GetInstance<IStatusService>();
            // In this state the role lookup is skipped entirely, so authentication alone is
            // enough.
            if (statusService.GetDatabaseVersion() == 0 || !statusService.IsSetupCompleted())
            {
                return true;
            }

            return IVObjectFactory.GetInstance<IServiceFactory>().GetService<IGlobalRoleIdentityService>().IsUserInRole(GlobalRoles.Administrator);
        }
    }
}
