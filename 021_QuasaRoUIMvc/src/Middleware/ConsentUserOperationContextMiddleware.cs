using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.Web;
using Microsoft.Owin;
using Owin;

namespace QuasaRo.UI.Mvc.Middleware
{
    public static class ConsentUserOperationContextMiddlewareExtensions
    {
        /// <summary>
        /// The operation context of the consent portal's requests: the signed-in consent user (if
        /// any) and the client's address.
        /// </summary>
        public static void UseConsentUserOperationContext(this IAppBuilder app)
        {
            app.Use(typeof(ConsentUserOperationContextMiddleware));
        }
    }

    public class ConsentUserOperationContextMiddleware : OwinMiddleware
    {
        public const string ConsentUserIdClaimType = "https://xmlschemas.quasaro.se/2022/identity/claims/consent-user-id";

        public ConsentUserOperationContextMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            var principal = context.Request.User as ClaimsPrincipal;
            int? consentUserId = null;
            var idClaim = principal?.Claims.FirstOrDefault(c => c.Type == ConsentUserIdClaimType);
            if (idClaim != null && int.TryParse(idClaim.Value, out var id))
            {
                consentUserId = id;
            }

            OwinContextObject.Set(new RequestOperationContext
            {
                Username = principal?.Identity?.IsAuthenticated == true ? principal.Identity.Name : null,
                ClientIp = HttpContextUtil.GetRequestClientIp(),
                ConsentUserId = consentUserId
            });

            await Next.Invoke(context);
        }
    }
}
