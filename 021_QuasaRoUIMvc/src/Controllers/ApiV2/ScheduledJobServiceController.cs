namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's ScheduledJobServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("scheduledjobservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class ScheduledJobServiceController : ApiControllerBase
    {
        private readonly IScheduledJobService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IScheduledJobService>();

        [HttpPost]
        [HttpGet]
        public IList<ScheduledJob> GetJobs()
        {
            return _service.GetJobs();
        }
    }
}
