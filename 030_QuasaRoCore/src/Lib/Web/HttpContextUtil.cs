using System.Linq;
using System.Web;

namespace QuasaRo.Core.Lib.Web
{
    public static class HttpContextUtil
    {
        /// <summary>
        /// The client address of the current request: the first X-Forwarded-For entry when a proxy
        /// set one, else the connection's address; null outside a request.
        /// </summary>
        public static string GetRequestClientIp()
        {
            var request = HttpContext.Current?.Request;
            if (request == null)
            {
                return null;
            }
            var forwardedFor = request.Headers["X-Forwarded-For"]?.Split(',').Select(a => a.Trim()).FirstOrDefault(a => a.Length > 0);
            return forwardedFor ?? request.UserHostAddress;
        }
    }
}
