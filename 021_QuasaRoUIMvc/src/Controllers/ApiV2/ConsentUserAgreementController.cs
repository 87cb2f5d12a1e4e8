/*
 * Exposes consent user agreement data over HTTP as a Web API controller, with each action passing
 * route ids and body data straight to one consent user agreement service and turning the result
 * into a response. Read actions return camel-case JSON, and write actions return 204 No Content
 * with no body. The controller holds no state of its own apart from the service instance shared by
 * all its actions.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// These class-level attributes apply to every action: callers need the Administrator role,
    /// anti-forgery validation runs, and each route is built under ServiceName.
    /// </summary>
    [ApiAuthorize(GlobalRoles.Administrator)]
    [QuasaRoApiServiceRoute(ServiceName)]
    [ValidateApiAntiForgeryToken]
    public class ConsentUserAgreementController : ApiControllerBase
    {
        private const string ServiceName = "consentuseragreement";
        /// <summary>
        /// The service is resolved from the object factory when the field initializes, once per
        /// controller instance, and every action below uses that same instance.
        /// </summary>
        private readonly IConsentUserAgreementService _consentUserAgreementService = IVObjectFactory.GetInstance<IConsentUserAgreementService>();

        /// <summary>
        /// The base constructor gets null for both of its arguments, so the actions get their
        /// service only through the field above.
        /// </summary>
        public ConsentUserAgreementController() : base(null, null)
        {
        }

        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "mediaitem/{id}")]
        [ResponseType(typeof(ConsentUserAgreementData[]))]
        public async Task<HttpResponseMessage> GetByMediaItemAsync(int id)
        {
            var data = await _consentUserAgreementService.GetByMediaItemAsync(id);

            // Only a null result gives 404; an empty array still returns 200 with an empty JSON
            // array.
            if (data == null)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }

            return Request.CreateJsonCamelCaseResponse(data);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "consentuser/{id}")]
        [ResponseType(typeof(ConsentUserAgreementData[]))]
        public async Task<HttpResponseMessage> GetByConsentUserAsync(int id)
        {
            var data = await _consentUserAgreementService.GetByConsentUserAsync(id);

            if (data == null)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }

            return Request.CreateJsonCamelCaseResponse(data);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "mediaitem/{mediaItemId}/{consentUserId}")]
        [ResponseType(typeof(ConsentAgreementState[]))]
        public async Task<HttpResponseMessage> GetConsentUserAgreementsForMediaItemAndConsentUser(int mediaItemId, int consentUserId)
        {
            // Unlike the two lookups above, this action has no NotFound branch, so whatever the
            // service returns is serialized as is.
            var consentUserAgreements = await _consentUserAgreementService.GetConsentAgreementStates(mediaItemId, consentUserId);

            return Request.CreateJsonCamelCaseResponse(consentUserAgreements);
        }

        [HttpPut]
        [QuasaRoApiServiceRoute(ServiceName, "mediaitem/{mediaItemId}/{consentUserId}")]
        public async Task<HttpResponseMessage> SetConsentUserAgreementsForMediaItemAndConsentUser(int mediaItemId, int consentUserId, [FromBody] ConsentAgreementState[] consentAgreementStates)
        {
            // PUT goes to the service's Set method and PATCH below goes to its Add method; both
            // share the same route and array body.
            await _consentUserAgreementService.SetConsentAgreementStateAsync(mediaItemId, consentUserId, consentAgreementStates);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpPatch]
        [QuasaRoApiServiceRoute(ServiceName, "mediaitem/{mediaItemId}/{consentUserId}")]
        public async Task<HttpResponseMessage> AddConsentUserAgreementsForMediaItemAndConsentUser(int mediaItemId, int consentUserId, [FromBody] ConsentAgreementState[] consentAgreementStates)
        {
            await _consentUserAgreementService.AddConsentAgreementStateAsync(mediaItemId, consentUserId, consentAgreementStates);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpPut]
        [QuasaRoApiServiceRoute(ServiceName, "{consentUserId}/{consentAgreementId}")]
        public async Task<HttpResponseMessage> SetConsentUserAgreement(int consentUserId, int consentAgreementId, [FromBody] ConsentAgreementState consentAgreementState)
        {
            // This overload takes one state and its ids in consent user, agreement order, while
            // the array overload above takes the media item id first.
            await _consentUserAgreementService.SetConsentAgreementStateAsync(consentUserId, consentAgreementId, consentAgreementState);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute(ServiceName, "{consentUserId}/{consentAgreementId}")]
        public async Task<HttpResponseMessage> DeleteConsentUserAgreement(int consentUserId, int consentAgreementId)
        {
            // The action answers 204 once the awaited call completes; if the service throws, the
            // exception leaves the action and no 204 is sent.
            await _consentUserAgreementService.DeleteConsentAgreementStateAsync(consentUserId, consentAgreementId);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }
    }
}
