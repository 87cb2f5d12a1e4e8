/*
 * Marks each action result's response as not cacheable before it executes: an expiry in the past,
 * revalidation by all caches, no-cache and no-store, so browsers and proxies fetch it again every
 * time.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Filters
{
  public class NoCacheAttribute : ActionFilterAttribute
  {
    public override void OnResultExecuting(ResultExecutingContext filterContext)
    {
      filterContext.HttpContext.Response.Cache.SetExpires(DateTime.UtcNow.AddDays(-1));
      filterContext.HttpContext.Response.Cache.SetValidUntilExpires(false);
      filterContext.HttpContext.Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
      filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
      filterContext.HttpContext.Response.Cache.SetNoStore();

      base.OnResultExecuting(filterContext);
    }
  }
}
