using System.Collections.Generic;
using System.Web.Http.Routing;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// Attribute route of a REST service: "{apiPath}/{service}" or "{apiPath}/{service}/{template}",
    /// where apiPath is "apiv2" (the path the SDK calls) or "api".
    /// </summary>
    public class QuasaRoApiServiceRouteAttribute : RouteFactoryAttribute
    {
        public const string ApiPathConstraint = "^(apiv2|api)$";

        public QuasaRoApiServiceRouteAttribute(string service, string template = null)
            : base(string.IsNullOrEmpty(template) ? "{apiPath}/" + service : "{apiPath}/" + service + "/" + template)
        {
        }

        public override IDictionary<string, object> Constraints
        {
            get
            {
                return new HttpRouteValueDictionary { { "apiPath", ApiPathConstraint } };
            }
        }
    }
}
