/*
 * Base for synchronous ASP.NET handlers. The explicit IHttpHandler.ProcessRequest wraps the raw
 * context, logs the call at debug level, runs the access check, and only then calls the subclass's
 * abstract ProcessRequest. Any exception from the check or the subclass is logged and turned into
 * a 500 response. The static Send helpers set a status code and end the request with
 * CompleteRequest. DenyAnonymous is the one setting these checks read.
 */
namespace QuasaRo.Common.Web
{
    using System;
    using System.Net;
    using System.Text;
    using System.Web;

    using QuasaRo.Common.Extensions;
    using QuasaRo.Common.Lib;

    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Provides a base class for QuasaRo HttpHandlerBase
    /// </summary>
    public abstract class HttpHandlerBase : IHttpHandler
    {
        protected Microsoft.Extensions.Logging.ILogger Logger;
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for many requests, so subclass fields are
        /// shared between requests.
        /// </summary>
        public bool IsReusable => true;
        public bool DenyAnonymous { get; set; }

        /// <summary>
        /// Base constructor for HttpHandlerBase class
        /// </summary>
        protected HttpHandlerBase() 
        {
            // GetType() gives the concrete type, so a subclass named ReportHandler logs under
            // "ReportHandler".
            this.Logger = LogUtil.Logger(GetType().Name);
        }

        /// <summary>
        /// Handles processing request:
        /// </summary>
        /// <param name="context"><see cref="HttpContext"/> object</param>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var contextBase = new HttpContextWrapper(context);
            try
            {
                // The guard keeps the interpolated message from being built when debug logging is
                // off.
                if (this.Logger?.IsEnabled(LogLevel.Debug) == true)
                {
                    this.Logger?.LogDebug($"ProcessRequest: {context.Request.HttpMethod} {context.Request.Url}");
                }
                if (this.IsAccessAllowed(contextBase) == false)
                {
                    SendAccessDeniedResponse(contextBase);
                    return;
                }
                // IsAccessAllowed passes every OPTIONS request before it reads DenyAnonymous, so
                // this is where an anonymous preflight is stopped.
                if (this.DenyAnonymous && contextBase.Request.HttpMethod == "OPTIONS" && contextBase.User?.Identity?.IsAuthenticated != true)
                {
                    // An anonymous preflight gets an empty answer; the protected handler does not run.
                    contextBase.ApplicationInstance.CompleteRequest();
                    return;
                }

                this.ProcessRequest(contextBase);
            }
            catch (Exception ex)
            {
                this.Logger?.LogError(ex, $"Error processing request for '{context.Request.Url}'");
                SendInternalServerError(ex, contextBase);
            }
        }

        public abstract void ProcessRequest(HttpContextBase context);

        /// <summary>
        /// Checks run in this order: OPTIONS, then DenyAnonymous, then the identity. For example,
        /// with DenyAnonymous set, a GET from an unauthenticated user returns false and gets a 401.
        /// </summary>
        protected virtual bool IsAccessAllowed(HttpContextBase context)
        {
            if (context.Request.HttpMethod == "OPTIONS")
            {
                // Allow all access for an options request
                return true;
            }

            if (DenyAnonymous == false)
            {
                return true;
            }

            var identity = context.User.Identity;
            if (identity.IsAuthenticated == false)
            {
                this.Logger?.LogDebug($"Access is denied. Anonymous access is not allowed. User:{identity.Name}({identity.AuthenticationType})");
                return false;
            }

            return true;
        }

        private static void WriteToResponse(HttpContextBase context, string response)
        {
            // The bytes go straight to OutputStream. With ASCII encoding, any character outside
            // ASCII would be written as '?'.
            var bResponse = Encoding.ASCII.GetBytes(response);
            context.Response.OutputStream.Write(bResponse, 0, bResponse.Length);
        }

        protected static void SendInternalServerError(Exception ex, HttpContextBase context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
            response.StatusDescription = "Internal server error";
            // Only a generic message goes into the response body that the client receives.
            WriteToResponse(context, "Internal server error");
            // CompleteRequest skips the remaining pipeline events, so nothing later adds to this
            // response.
            context.ApplicationInstance.CompleteRequest();
        }

        protected static void SendFileNotFoundResponse(HttpContextBase context, string description = null)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.StatusDescription = description ?? "File not found";
            // Only the status line is set; no body is written.
            context.ApplicationInstance.CompleteRequest();
        }

        protected static void SendAccessDeniedResponse(HttpContextBase context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            response.StatusDescription = "Unauthorized";
            // This stops forms authentication from turning the 401 into a login redirect.
            response.SuppressFormsAuthenticationRedirect = true;
            // This asks IIS not to replace the response with its own error page.
            response.TrySkipIisCustomErrors = true;
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
