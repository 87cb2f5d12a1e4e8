/*
 * Serves queued operations under one route. It lists them through an OData query taken from the
 * request path, triggers the processing job, and deletes or retries one operation by id. For
 * listing, the path is parsed against an EDM model whose entity set has the same name as the
 * route's service, and the parser is handed to QueuedOperationService.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    [ApiAuthorize]
    [ValidateApiAntiForgeryToken]
    [QuasaRoApiServiceRoute(ServiceName)]
    public class QueuedOperationsController : ApiControllerBase
    {
        private const string ServiceName = "queuedoperations";

        /// <summary>
        /// Built again on every List call. Naming the entity set ServiceName lets the first segment
        /// of the path resolve to it, and lower camel case makes query options use lower-camel
        /// property names.
        /// </summary>
        private static IEdmModel GetConventionModel()
        {
            ODataConventionModelBuilder builder = new ODataConventionModelBuilder();
            builder.EntitySet<QueuedOperation>(ServiceName);
            builder.EnableLowerCamelCase();
            return builder.GetEdmModel();
        }

        [HttpGet]
        [ResponseType(typeof(ODataResponse<QueuedOperation>))]
        public async Task<HttpResponseMessage> List()
        {
            string appPath = Request.GetRequestContext().VirtualPathRoot;
            object apiPath = Request.GetRequestContext().RouteData.Values["apiPath"];
            // Strips the application root and API path so the parser gets a relative path. With
            // root "/app/" and apiPath "api", "/app/api/queuedoperations?$top=5" becomes
            // "queuedoperations?$top=5".
            string pathPrefix = $"{appPath.TrimEnd('/')}/{apiPath}/";
            string path = Request.RequestUri.PathAndQuery.Substring(pathPrefix.Length);

            IEdmModel model = GetConventionModel();
            ODataUriParser parser = new ODataUriParser(model, new Uri(path, UriKind.Relative));

            ODataResponse<QueuedOperation> pageInfo = await QueuedOperationService.Query(parser);

            return Request.CreateResponse(HttpStatusCode.OK, pageInfo);
        }

        [HttpPost]
        [QuasaRoApiServiceRoute(ServiceName)]
        public HttpResponseMessage TriggerProcessQueue()
        {
            // The job is looked up by name on the scheduler engine.
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute(ServiceName, "{id}")]
        public async Task<HttpResponseMessage> DeleteAsync(int id)
        {
            // The id comes from the route segment.
            await QueuedOperationService.DeleteAsync(id);

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpPatch]
        [QuasaRoApiServiceRoute(ServiceName, "{id}")]
        public async Task<HttpResponseMessage> RetryAsync(int id)
        {
            await QueuedOperationService.RetryAsync(id);

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }
    }
}
