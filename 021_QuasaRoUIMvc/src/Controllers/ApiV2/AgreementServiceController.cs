/*
 * A thin Web API facade over IAgreementService. Each action validates its body parameter and
 * passes it unchanged to the service, returning whatever the service returns. The service is
 * resolved from IVObjectFactory once per controller instance, when the field initializer runs. The
 * nested request classes carry the two-value bodies for SetMediaItemAgreements and
 * DeleteAgreementFile, with JSON names fixed by JsonProperty.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Common.Web;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Security;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using Newtonsoft.Json;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
	[ApiAuthorize]
	[QuasaRoApiServiceRoute("agreementservice", "{action}")]
	[ValidateApiAntiForgeryToken]
	public class AgreementServiceController : ApiControllerBase
	{
		private readonly IAgreementService _service = IVObjectFactory.GetInstance<IAgreementService>();

		[HttpPost]
		public IList<AgreementListData> Find([FromBody] AgreementQuery agreementQuery)
		{
			Request.ValidateBodyParameterNotNull(agreementQuery);
			return _service.Find(agreementQuery);
		}

		/// <summary>
		/// The id is bound from the body even for GET, so a GET request must also send the id as
		/// its body.
		/// </summary>
		[HttpGet, HttpPost]
		public QuasaRo.Common.Data.Agreement GetById([FromBody] int id)
		{
			Request.ValidateBodyParameterNotNull(id);
			return _service.GetById(id);
		}

		[HttpPost]
		public void Delete([FromBody] int id)
		{
			Request.ValidateBodyParameterNotNull(id);
			_service.Delete(id);
		}

		[HttpPost]
		public QuasaRo.Common.Data.Agreement Save([FromBody] QuasaRo.Common.Data.Agreement agreement)
		{
			Request.ValidateBodyParameterNotNull(agreement);
			return _service.Save(agreement);
		}

		/// <summary>
		/// Clients send this as {"agreementIds": [...], "mediaItemId": n}.
		/// </summary>
		public class SetMediaItemAgreementsRequest
		{
			[JsonProperty("agreementIds")]
			public IList<int> AgreementIds { get; set; }
			[JsonProperty("mediaItemId")]
			public int MediaItemId { get; set; }
		}

		[HttpPost]
		public void SetMediaItemAgreements([FromBody] SetMediaItemAgreementsRequest request)
		{
			Request.ValidateBodyParameterNotNull(request);
			// The id list is passed straight through; this controller does not check it.
			_service.SetMediaItemAgreements(request.MediaItemId, request.AgreementIds);
		}

		/// <summary>
		/// Both ids are needed: the file's Guid and the id of the agreement that owns it.
		/// </summary>
		public class DeleteAgreementFileRequest
		{
			[JsonProperty("agreementFileId")]
			public Guid AgreementFileId { get; set; }
			[JsonProperty("agreementId")]
			public int AgreementId { get; set; }
		}

		[HttpPost]
		public void DeleteAgreementFile([FromBody] DeleteAgreementFileRequest request)
		{
			Request.ValidateBodyParameterNotNull(request);
			_service.DeleteAgreementFile(request.AgreementFileId, request.AgreementId);
		}

		/// <summary>
		/// As with GetById, the Guid is read from the body even on GET.
		/// </summary>
		[HttpPost, HttpGet]
		public AgreementFile GetAgreementFile([FromBody] Guid agreementFileId)
		{
			Request.ValidateBodyParameterNotNull(agreementFileId);
			return _service.GetAgreementFile(agreementFileId);
		}
	}
}
