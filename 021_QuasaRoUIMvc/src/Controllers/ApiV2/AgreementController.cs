/*
 * Exposes agreement operations as a Web API under the agreement route, with each action passing
 * its input to an IInnerAgreementService and wrapping the result in an HTTP response. Find turns
 * the service's AgreementListData records into camel-cased AgreementData objects, which also
 * report a state derived from the expiry date. The media item actions either replace the
 * agreements of one media item, or add media items to and remove them from one agreement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Service;
using QuasaRo.UI.Mvc.Filters;
using Newtonsoft.Json;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2 {

    [ApiAuthorize, ValidateApiAntiForgeryToken, QuasaRoApiServiceRoute("agreement", "{action}")]
    public class AgreementController : ApiControllerBase {
        private const string ServiceName = "agreement";
        /// <summary>
        /// Resolved once per controller instance from IVObjectFactory and shared by every action of
        /// that instance.
        /// </summary>
        private readonly IInnerAgreementService _service = IVObjectFactory.GetInstance<IInnerAgreementService>();
        

        [HttpPost, ResponseType(typeof(AgreementData[]))]
        public System.Net.Http.HttpResponseMessage Find([FromBody] AgreementQuery request) {
            // Rejects a missing body before the service is called, so Find never receives a null
            // query.
            Request.ValidateBodyParameterNotNull(request);

            var agreements = this._service.Find(request);
            // A null result and an empty result both give an empty JSON array, never null.
            var response = agreements == null || agreements.Count == 0
                        ? new List<AgreementData>()
                        : agreements.Select(a => new AgreementData(a)).ToList();
            return Request.CreateResponse(HttpStatusCode.OK, response);
        }

        /// <summary>
        /// Overrides the class route with agreement/mediaitem/{mediaItemId}; the service outcome is
        /// not returned, so success answers 204 with no body.
        /// </summary>
        [HttpPut, QuasaRoApiServiceRoute(ServiceName, "mediaitem/{mediaItemId}"), ResponseType(typeof(void))]
        public System.Net.Http.HttpResponseMessage SetMediaItemAgreements(int mediaItemId, [FromBody] int[] agreementIds) {
            this._service.SetMediaItemAgreements(mediaItemId, agreementIds);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// PUT here adds and the DELETE action below removes on the same
        /// agreement/{agreementId}/mediaitems path, and each returns the service result with 200.
        /// </summary>
        [HttpPut, QuasaRoApiServiceRoute(ServiceName, "{agreementId}/mediaitems"), ResponseType(typeof(void))]
        public async Task<System.Net.Http.HttpResponseMessage> AddMediaItemAgreements(int agreementId, [FromBody] int[] mediaItemIds) {
            var result = await this._service.AddMediaItemsToAgreementsAsync(agreementId, mediaItemIds);
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        [HttpDelete, QuasaRoApiServiceRoute(ServiceName, "{agreementId}/mediaitems"), ResponseType(typeof(void))]
        public async Task<System.Net.Http.HttpResponseMessage> RemoveMediaItemAgreements(int agreementId, [FromBody] int[] mediaItemIds) {
            var result = await this._service.RemoveMediaItemsFromAgreementsAsync(agreementId, mediaItemIds);
            return Request.CreateResponse(HttpStatusCode.OK, result);            
        }
    }


    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class AgreementData {
        public AgreementData() {
        }

        public AgreementData(AgreementListData agreement) {
            // Copies each field from the list record; a null record throws instead of giving an
            // empty object.
            if (agreement == null) throw new ArgumentNullException("agreement");
            this.Id = agreement.Id;
            this.LegalBasis = agreement.LegalBasis;
            this.ValidToDate = agreement.ValidToDate;
            this.DateCreated = agreement.DateCreated;
            this.AgreementIdentifier = agreement.AgreementIdentifier;
            this.DocumentLink = agreement.DocumentLink;
            this.Comment = agreement.Comment;
        }

        public int Id { get; set; }
        public LegalBasis LegalBasis { get; set; }
        public DateTime? ValidToDate { get; set; }
        public DateTime DateCreated { get; set; }
        public string AgreementIdentifier { get; set; }
        public string DocumentLink { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Computed on every read and never stored: it starts from Agreed and passes ValidToDate to
        /// AdjustByExpiration, and it is serialized with the other fields even though it cannot be
        /// set.
        /// </summary>
        public AgreementState State { get { return AgreementState.Agreed.AdjustByExpiration(ValidToDate); } }

    }
}
