namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's ClientIdentityServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("clientidentityservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class ClientIdentityServiceController : ApiControllerBase
    {
        private readonly IClientIdentityService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IClientIdentityService>();

        [HttpPost]
        [HttpGet]
        public UserInfo CurrentUserInfo()
        {
            return _service.CurrentUserInfo();
        }

        [HttpPost]
        public ClientIdentity GetClient([FromBody] string id)
        {
            Request.ValidateBodyParameterNotNull(id);
            return _service.GetClient(id);
        }

        [HttpPost]
        [HttpGet]
        public IList<ClientIdentity> GetAll()
        {
            return _service.GetAll();
        }

        [HttpPost]
        public void Create([FromBody] ClientIdentity clientIdentity)
        {
            Request.ValidateBodyParameterNotNull(clientIdentity);
            _service.Create(clientIdentity);
        }

        [HttpPost]
        public void Update([FromBody] ClientIdentity clientIdentity)
        {
            Request.ValidateBodyParameterNotNull(clientIdentity);
            _service.Update(clientIdentity);
        }

        [HttpPost]
        public void Delete([FromBody] string id)
        {
            Request.ValidateBodyParameterNotNull(id);
            _service.Delete(id);
        }
    }
}
