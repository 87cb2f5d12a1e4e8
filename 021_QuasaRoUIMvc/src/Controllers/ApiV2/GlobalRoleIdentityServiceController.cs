namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's GlobalRoleIdentityServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("globalroleidentityservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class GlobalRoleIdentityServiceController : ApiControllerBase
    {
        private readonly IGlobalRoleIdentityService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IGlobalRoleIdentityService>();

        [HttpPost]
        public IList<GlobalRoleIdentity> Find([FromBody] GlobalRoleIdentityQuery query)
        {
            Request.ValidateBodyParameterNotNull(query);
            return _service.Find(query);
        }

        [HttpPost]
        public GlobalRoleIdentity Store([FromBody] GlobalRoleIdentity identity)
        {
            Request.ValidateBodyParameterNotNull(identity);
            return _service.Store(identity);
        }

        [HttpPost]
        public bool IsUserInRole([FromBody] GlobalRoles roles)
        {
            return _service.IsUserInRole(roles);
        }

        [HttpPost]
        [HttpGet]
        public GlobalRoles GetRolesForCurrentUser()
        {
            return _service.GetRolesForCurrentUser();
        }
    }
}
