/*
 * Action filter that, when the query string carries an EnsurePublishingSource value, stores it as
 * the site identifier in cookie-backed CommandLineParameters. It then asks the media service to
 * ensure a publishing source for that site.
 */
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Client;
using QuasaRo.UI.Mvc.Core;
using Valnomex.CookieStorage;

namespace QuasaRo.UI.Mvc.Filters
{
  public class PublishingSourceValidatorAttribute : ActionFilterAttribute
  {
    internal const string EnsurePublishingSourceName = "EnsurePublishingSource";

    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      var request = filterContext.RequestContext.HttpContext.Request;
      if(request != null)
      {
        EnsurePublishingSource(request);
      }

      base.OnActionExecuting(filterContext);
    }

    internal static void EnsurePublishingSource(HttpRequestBase request)
    {
      string siteIdentifier = request.QueryString[EnsurePublishingSourceName];
      // Requests without the parameter, or with an empty value, pass through untouched.
      if(string.IsNullOrEmpty(siteIdentifier))
      {
        return;
      }

      CookieStorage<CommandLineParameters>.Current.SiteIdentifier = siteIdentifier;

      var mediaService = ClientFactory.GetSdkClient().CreateChannel<IMediaService>();
      mediaService.EnsurePublishingSource(siteIdentifier);
    }
  }
}
