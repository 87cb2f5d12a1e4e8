/*
 * Base class for ASP.NET HTTP handlers that wraps the raw HttpContext in HttpContextBase, logs the
 * request, checks access and then calls the subclass's ProcessRequest. When DenyAnonymous is set,
 * unauthenticated requests get a 401. Unauthenticated OPTIONS requests are completed with an empty
 * answer and never reach the subclass. Any exception during this sequence is logged and turned
 * into a 500 response. The static helpers set the status and end the request through
 * CompleteRequest.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web;
using QuasaRo.Common.Lib.Logging;

namespace QuasaRo.Common.Lib.Web
{
    public abstract class HttpHandlerBase : IHttpHandler
    {
        protected ILog Log;

        protected HttpHandlerBase()
        {
            // The logger is named after the concrete subclass, not after this base class.
            Log = LogManager.GetLogger(GetType());

        }
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests, so any fields a subclass
        /// adds are shared between requests.
        /// </summary>
        public bool IsReusable => true;

        public bool DenyAnonymous { get; set; }

        public abstract void ProcessRequest(HttpContextBase context);
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // Subclasses work against HttpContextBase instead of the sealed HttpContext.
            HttpContextWrapper httpContext = new HttpContextWrapper(context);
            try
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"ProcessRequest: {context.Request.HttpMethod} {context.Request.Url}");
                }
                // OPTIONS always passes this check, so preflights reach the DenyAnonymous test
                // below.
                if (!IsAccessAllowed(httpContext))
                {
                    SendAccessDeniedResponse(httpContext);
                    return;
                }
                if (DenyAnonymous && httpContext.Request.HttpMethod == "OPTIONS" && httpContext.User?.Identity?.IsAuthenticated != true)
                {
                    // An anonymous preflight gets an empty answer; the protected handler does not run.
                    httpContext.ApplicationInstance.CompleteRequest();
                    return;
                }
                // Exceptions from the subclass are caught below and become a 500.
                ProcessRequest(httpContext);
            }
            catch (Exception ex)
            {
                Log.Error($"Error processing request for '{context.Request.Url}'", ex);
                SendInternalServerError(ex, httpContext);
            }
        }

        protected virtual bool IsAccessAllowed(HttpContextBase context)
        {
            // Preflights are let through here whatever the user; the caller handles anonymous
            // OPTIONS separately.
            if (context.Request.HttpMethod == "OPTIONS")
                return true;
            if (!DenyAnonymous)
                return true;
            IPrincipal user = context.User;
            IIdentity identity = user?.Identity;
            // A missing user and an identity that is not authenticated are treated the same way.
            if (user == null || !identity.IsAuthenticated)
            {
                Log.Debug($"Access is denied. Anonymous access is not allowed. User:{(user==null? "<null>" : $"{identity.Name}({identity.AuthenticationType})")}");
                return false;
            }
            return true;
        }

        private static void WriteToResponse(HttpContextBase context, string response)
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            var bytes = Encoding.ASCII.GetBytes(response);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        protected static void SendInternalServerError(Exception ex, HttpContextBase context)
        {
            HttpResponseBase response = context.Response;
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
            response.StatusDescription = "Internal server error";

            WriteToResponse(context, "Internal server error");
            // CompleteRequest skips the remaining pipeline events so nothing else writes to the
            // response.
            context.ApplicationInstance.CompleteRequest();
        }

        protected static void SendFileNotFoundResponse(HttpContextBase context, string description=null)
        {
            HttpResponseBase response = context.Response;
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.StatusDescription = description ?? "File not found";
            context.ApplicationInstance.CompleteRequest();
        }
        protected static void SendAccessDeniedResponse(HttpContextBase context)
        {
            HttpResponseBase response = context.Response;
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            response.StatusDescription = "Unauthorized";
            // Without these two flags, forms authentication could turn the 401 into a login
            // redirect and IIS could replace the body with its own error page.
            response.SuppressFormsAuthenticationRedirect = true;
            response.TrySkipIisCustomErrors = true;
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
