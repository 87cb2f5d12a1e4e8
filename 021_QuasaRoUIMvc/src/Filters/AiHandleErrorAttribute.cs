/*
 * Extends MVC error handling so that, when custom errors are on and an exception is present, the
 * exception is reported to Application Insights before the normal error handling runs.
 */
using System;
using Microsoft.ApplicationInsights;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Filters
{
  [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Method, AllowMultiple = true)]
  public class AiHandleErrorAttribute : HandleErrorAttribute
  {
    public override void OnException(ExceptionContext filterContext)
    {
      if(filterContext != null)
      {
        var httpContext = filterContext.HttpContext;

        if(httpContext != null &&
            httpContext.IsCustomErrorEnabled &&
            filterContext.Exception != null)
        {//~= these are the conditions checked by internals. They ensures that this exception should actually be shown. 

          var ai = new TelemetryClient();
          ai.TrackException(filterContext.Exception, null, null); 
        }
      }

      // Runs even when nothing was reported, so the standard error view behaviour is unchanged.
      base.OnException(filterContext);
    }

  }
}
