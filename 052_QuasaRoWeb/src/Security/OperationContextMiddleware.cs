/*
 * OWIN middleware that, at the start of each request, stores a RequestOperationContext with the
 * current user name and client IP in OwinContextObject, then passes control to the next
 * middleware.
 */
using System.Threading.Tasks;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.Web;
using Microsoft.Owin;
using Owin;

namespace QuasaRo.Web.Security
{
  public static class OperationContextMiddlewareExtensions
  {
    public static void UseOperationContext(this IAppBuilder app)
    {
      app.Use(typeof(OperationContextMiddleware));
    }
  }

  public class OperationContextMiddleware : OwinMiddleware
  {
    public OperationContextMiddleware(OwinMiddleware next) : base(next)
    {
    }

    public override async Task Invoke(IOwinContext context)
    {
      // The context is created before Next runs, so later middleware and handlers can read it.
      CreateContext();

      await Next.Invoke(context);
    }

    public static void CreateContext()
    {
      OwinContextObject.Set(new RequestOperationContext
      {
        Username = IvSecurity.CurrentUser.Username,
        ClientIp = HttpContextUtil.GetRequestClientIp(),
      });
    }
  }
}
