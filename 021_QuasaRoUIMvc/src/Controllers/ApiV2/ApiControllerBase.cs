using System.Net;
using System.Net.Http;
using System.Web.Http;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// Base of the REST v2 controllers. A null dependency is resolved from the container on first use.
    /// </summary>
    public abstract class ApiControllerBase : ApiController
    {
        protected readonly ILog Log;

        private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;
        private IQueuedOperationService _queuedOperationService;

        protected ApiControllerBase()
            : this(null, null)
        {
        }

        protected ApiControllerBase(IDbApplicationSettingsHelper dbApplicationSettingsHelper, IQueuedOperationService queuedOperationService)
        {
            Log = LogManager.GetLogger(GetType());
            _dbApplicationSettingsHelper = dbApplicationSettingsHelper;
            _queuedOperationService = queuedOperationService;
        }

        protected IDbApplicationSettingsHelper DbApplicationSettingsHelper =>
            _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());

        protected IQueuedOperationService QueuedOperationService =>
            _queuedOperationService ?? (_queuedOperationService = IVObjectFactory.GetInstance<IQueuedOperationService>());

        /// <summary>
        /// Ends the request with 403 unless the current user is a host-management user, an
        /// administrator or holds every bit of <paramref name="minimumRole"/>; <paramref name="message"/>
        /// (or a default text) is the error message.
        /// </summary>
        protected void ThrowUnlessRole(GlobalRoles minimumRole, string message)
        {
            var user = IvSecurity.CurrentUser;
            if (user.IsHostManagement ||
                (user.GlobalRoles & GlobalRoles.Administrator) == GlobalRoles.Administrator ||
                (user.GlobalRoles & minimumRole) == minimumRole)
            {
                return;
            }
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.Forbidden,
                message ?? $"The operation requires the role {minimumRole}."));
        }
    }
}
