/*
 * Exposes consent users through a Web API under the consentuser route, guarded by an
 * agreements-user role check and anti-forgery validation. Each action gets its collaborators from
 * the object factory, delegates the work to the consent user service and wraps the result in an
 * HttpResponseMessage. The list action strips the virtual root and API path from the request URL
 * and parses what remains against an EDM model, so OData query options reach the service already
 * parsed. Deleting a user triggers a cleanup job, and clients check whether it has finished
 * through the isdeletecompleted route.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Common.Util;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.UI.Mvc.Filters;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    [ApiAuthorize(GlobalRoles.AgreementsUser)]
    [QuasaRoApiServiceRoute(ServiceName)]
    [ValidateApiAntiForgeryToken]
    public class ConsentUserController : ApiControllerBase
    {
        /// <summary>
        /// Resolved once per controller instance when the field is initialized, then shared by
        /// every action.
        /// </summary>
        private readonly IConsentUserService _consentUserService = IVObjectFactory.GetInstance<IConsentUserService>();

        private const string ServiceName = "consentuser";

        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "{id}")]
        [ResponseType(typeof(ConsentUser))]
        public async Task<HttpResponseMessage> GetAsync(int id)
        {
            var consentUser = await _consentUserService.GetAsync(id);

            return Request.CreateResponse(HttpStatusCode.OK, consentUser);
        }

        /// <summary>
        /// Builds a new EDM model on each call, with the consentuser entity set and lower
        /// camel-case names, so property names in query options are expected in camelCase.
        /// </summary>
        private static IEdmModel GetConventionModel()
        {
            var builder = new ODataConventionModelBuilder();
            builder.EntitySet<ConsentUser>(ServiceName);
            builder.EnableLowerCamelCase();
            return builder.GetEdmModel();
        }

        [HttpGet]
        [ResponseType(typeof(ODataResponse<ConsentUser>))]
        public async Task<HttpResponseMessage> ListAsync()
        {
            // Example: with virtual root "/app/" and apiPath "v2", the prefix is "/app/v2/". With
            // root "/", TrimEnd leaves an empty string, so the prefix becomes "/v2/" rather than
            // "//v2/".
            var prefixLength = Request.GetRequestContext().VirtualPathRoot.TrimEnd('/') + "/" +
                               Request.GetRequestContext().RouteData.Values["apiPath"] + "/";
            // Cuts by length only, without comparing the prefix text. For
            // "/app/v2/consentuser?$top=5" this leaves "consentuser?$top=5".
            var relativeUrl = Request.RequestUri.PathAndQuery.Substring(prefixLength.Length);
            // The first segment of the relative URI has to name the consentuser entity set for the
            // parser to resolve it against the model.
            var parser = new ODataUriParser(GetConventionModel(), new Uri(relativeUrl, UriKind.Relative));
            // The parsed URI, including $filter, $top and similar options, goes to the service,
            // which builds the ODataResponse.
            var response = await _consentUserService.Query(parser);

            return Request.CreateResponse(HttpStatusCode.OK, response);
        }

        [HttpPost]
        [QuasaRoApiServiceRoute(ServiceName, "")]
        [ResponseType(typeof(ConsentUser))]
        public async Task<HttpResponseMessage> CreateAsync([FromBody] ConsentUser consentUser)
        {
            var newConsentUser = await _consentUserService.CreateAsync(consentUser);

            return Request.CreateResponse(HttpStatusCode.OK, newConsentUser);
        }

        [HttpPut]
        [QuasaRoApiServiceRoute(ServiceName, "{id}")]
        [ResponseType(typeof(ConsentUser))]
        public async Task<HttpResponseMessage> UpdateAsync(int id, [FromBody] ConsentUser consentUser)
        {
            // A missing or unreadable body binds as null, so the request is answered with 400
            // before any property is set on it.
            if (consentUser == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, "No consent user data was included in the body");
            }

            // The route id overrides any Id sent in the body, so the URL decides which record is
            // updated.
            consentUser.Id = id;

            var updatedConsentUser = await _consentUserService.UpdateAsync(consentUser);

            return Request.CreateResponse(HttpStatusCode.OK, updatedConsentUser);
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute(ServiceName, "{id}")]
        public async Task<HttpResponseMessage> DeleteAsync(int id)
        {
            await _consentUserService.DeleteAsync(id);
            // Cleanup runs as a named scheduled job after the service delete. The 204 response
            // says nothing about whether it has completed.
            var jobEngine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
            jobEngine.TriggerJob("CleanUpConsentUserJob");

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Serializes as {"deleted": true} or {"deleted": false}.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        class IsDeletedResponse
        {
            public bool Deleted { get; set; }
        }

        /// <summary>
        /// Check if a User has been deleted
        /// </summary>
        /// <remarks>
        /// Check if the job to clean up the user has completed
        /// </remarks>
        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "{id}/isdeletecompleted")]
        public async Task<HttpResponseMessage> IsDeleteCompleteAsync(int id)
        {
            var deleted = await _consentUserService.IsDeleteCompleteAsync(id);
            var responseData = new IsDeletedResponse { Deleted = deleted };
            return Request.CreateResponse(HttpStatusCode.OK, responseData);
        }

        /// <summary>
        /// Serializes as noOfMediaItems and noOfPublishedMediaItems.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        class ConsentUserUsage
        {
            public int NoOfMediaItems { get; set; }
            public int NoOfPublishedMediaItems { get; set; }
        }

        /// <summary>
        /// Calculate the usage of the consent 
        /// </summary>
        /// <remarks>
        /// Calculates how many MediaItems are currently using the users consent as well as how many of them have been published
        /// </remarks>
        [HttpGet]
        [QuasaRoApiServiceRoute(ServiceName, "{id}/usage")]
        public async Task<HttpResponseMessage> CalculateUsage(int id)
        {
            var consent = await _consentUserService.GetAsync(id);
            // the consent user's media items, with their publishing, which the counts below read
            consent.MediaItems = IVObjectFactory.GetInstance<QuasaRo.Common.Services.IMediaService>().Find(new QuasaRo.Common.Data.Query.MediaItemQuery
            {
                Filter = { ConsentUserId = { id }, MediaItemState = MediaItemStates.All }, Populate = { PublishInformation = true }
            }).ToArray();

            // Both counts cover media items in every state. Example: three items, one with at
            // least one publish entry, gives 3 and 1.
            var responseData = new ConsentUserUsage()
            {
                NoOfMediaItems = consent.MediaItems.Count(),
                NoOfPublishedMediaItems = consent.MediaItems.Count(i => i.PublishInformation.Any())
            };

            return Request.CreateResponse(HttpStatusCode.OK, responseData);
        }

        /// <summary>
        /// Send invitation email to given consent user
        /// </summary>
        /// <param name="id">The consent user to send invitation email to</param>
        /// <param name="force">If the invitation email should be sent even if it has been sent before</param>
        [HttpPost]
        [QuasaRoApiServiceRoute(ServiceName, "{id}/sendinvite")]
        public async Task<HttpResponseMessage> SendInviteEmailAsync(int id, [FromUri]bool force = false)
        {
            // This path loads the user through the repository rather than the service; the loaded
            // entity is then passed to validation and sending.
            IConsentUserRepository _consentUserRepository = IVObjectFactory.GetInstance<IConsentUserRepository>();
            var consentUser = await _consentUserRepository.GetAsync(id);

            SendInviteResponse responseData;
            // The force flag is passed only to validation, which decides between the cases below.
            switch (await _consentUserService.ValidateSendInviteEmail(consentUser, force))
            {
                case SendResult.NoContactEmailFoundInConsentUser:
                    responseData = new SendInviteResponse()
                    {
                        Status = SendInviteStatus.SendFailed,
                        Message = "you were not sent to invitation email as the consent user does not have a contact email"
                    };
                    break;
                case SendResult.EmailInviteHasBeenSentBefore:
                    responseData = new SendInviteResponse()
                    {
                        Status = SendInviteStatus.CurrentInviteStillValid,
                        Message = "The invitation email has already been sent, and is valid for " + consentUser.InvitationEmailValidTime().Days + " days",
                        DaysLeftValid = consentUser.InvitationEmailValidTime().Days
                    };
                    break;
                // Any other validation result leads to the invitation actually being sent.
                default:
                    await _consentUserService.SendInviteEmail(consentUser);
                    responseData = new SendInviteResponse()
                    {
                        Status = SendInviteStatus.InviteSent,
                        Message = "The invitation email has been sent"
                    };
                    break;
            }

            return Request.CreateResponse(HttpStatusCode.OK, responseData);
        }

    }
    
    /// <summary>
    /// Result of an invitation attempt, serialized with camelCase names.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SendInviteResponse
    {
        public SendInviteStatus Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set only when an earlier invitation is still valid; null for a sent or failed
        /// invitation.
        /// </summary>
        public int? DaysLeftValid { get; set; }
    }
}
