using System;
using System.Web;

namespace QuasaRo.UI.Mvc.Util
{
    /// <summary>
    /// Keeps the chunks of one upload on one instance behind Azure's load balancer (ARR): the
    /// affinity cookie names the instance that holds the upload.
    /// </summary>
    public static class ArrAffinityUtil
    {
        public const string CookieName = "ARRAffinity";

        /// <summary>
        /// Set by the App Service host; empty elsewhere, where no cookie is written.
        /// </summary>
        private static string InstanceId => Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");

        public static void SetCookie(HttpResponseBase response)
        {
            var instanceId = InstanceId;
            if (string.IsNullOrEmpty(instanceId))
            {
                return;
            }
            response.Cookies.Set(new HttpCookie(CookieName, instanceId) { HttpOnly = true, Path = "/" });
        }

        public static void RemoveCookie(HttpResponseBase response)
        {
            if (string.IsNullOrEmpty(InstanceId))
            {
                return;
            }
            response.Cookies.Set(new HttpCookie(CookieName, string.Empty) { HttpOnly = true, Path = "/", Expires = DateTime.UtcNow.AddDays(-1) });
        }
    }
}
