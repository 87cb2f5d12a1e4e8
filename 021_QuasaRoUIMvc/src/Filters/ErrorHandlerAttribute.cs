/*
 * Controller-level MVC filter that turns exceptions and error status codes into error responses.
 * OnException chooses the response in a fixed order: AJAX or JSON-accept requests get a JSON body,
 * license exceptions a license view, 404s a not-found view, and everything else a generic error
 * view, then logs and clears any partial body. OnResultExecuted runs after every action result and
 * renders the error view itself when the final status is in the 400 to 599 range. All branches
 * share the status-code helper, which also stops IIS from substituting its own error page, and the
 * master-page selection based on the route's area.
 */
using QuasaRo.Common.License;
using QuasaRo.Common.Lib;
using QuasaRo.Core;
using QuasaRo.Core.Common.Logging;
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.UI.Mvc.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Filters
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorHandlerAttribute : FilterAttribute, IExceptionFilter, IResultFilter
    {
        public void OnException(ExceptionContext filterContext)
        {
            // Only an HttpException carrying 404 turns logging off; a 404 found on the response
            // status further down is still logged.
            bool log = true;

            //Ajax and non-ajax error handling
            if (filterContext.HttpContext.Request.IsAjaxRequest() || filterContext.HttpContext.Request.IsJsonRequest())
            {
                filterContext.Result = HandleAjaxError(filterContext);
                filterContext.ExceptionHandled = true;
            }
            else if (filterContext.Exception is LicenseException)
            {
                filterContext.Result = HandleLicenseError(filterContext);
                filterContext.ExceptionHandled = true;
            }
            else if (filterContext.Exception is HttpException)
            {
                // GetHttpCode gives the status the exception carries, which decides between the
                // not-found view and the generic error view.
                int status = ((HttpException)filterContext.Exception).GetHttpCode();

                if (status == 404)
                {
                    filterContext.Result = HandleNotFound(filterContext);
                    log = false;
                }
                else
                {
                    filterContext.Result = HandleException(filterContext);
                }

                filterContext.ExceptionHandled = true;
            }
            else if (filterContext.HttpContext.Response.StatusCode == 404)
            {
                filterContext.Result = HandleNotFound(filterContext);
                filterContext.ExceptionHandled = true;
            }
            else
            {
                filterContext.Result = HandleException(filterContext);
                filterContext.ExceptionHandled = true;
            }


            // Log the exception
            if (log)
            {
                try
                {
                    // The message is empty; the exception object itself carries the details into
                    // the log.
                    Log.Error("", filterContext.Exception);
                }
                catch
                {
                    // If logging throws, the exception is marked unhandled again, so it propagates
                    // further even though a Result was assigned, and the content clearing below is
                    // skipped.
                    filterContext.ExceptionHandled = false;
                }

            }

            if (filterContext.ExceptionHandled)
            {
                // Clear response, except for possibly set headers and response statuscode.
                filterContext.HttpContext.Response.ClearContent();
            }

        }

        private JsonResult HandleAjaxError(ExceptionContext filterContext)
        {
            // Declared dynamic so the message member of the anonymous object can be read; debug
            // details are included only when the application runs with debugging enabled.
            dynamic data = GetExceptionData(filterContext.Exception, filterContext.HttpContext.IsDebuggingEnabled);

            if (data == null || string.IsNullOrEmpty(data.message))
            {
                // A null or empty message replaces the whole payload, so type and properties are
                // dropped in that case.
                data = new
                {
                    message =
                        "Something went wrong while processing your request. Please refresh the page and try again."
                };
            }

            TryToSetResponseStatusCode(filterContext, HttpStatusCode.InternalServerError);

            // If the request is an AJAX request return a simple JSON error response
            return new JsonResult()
            {
                Data = data,
                ContentEncoding = System.Text.Encoding.UTF8,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }

        /// <summary>
        /// Recursive: without debug info it returns message, full type name and properties; with
        /// it, it also adds the stack trace and recurses into InnerException, ending with inner set
        /// to null at the innermost exception.
        /// </summary>
        private object GetExceptionData(Exception ex, bool includeDebugInfo)
        {
            if (ex == null)
            {
                return null;
            }

            string message = ex.Message;
            string exceptionType = ex.GetType().FullName;
            IDictionary<string, string> properties = null;
            var propertyContainer = ex as IPropertyContainer;
            if (propertyContainer != null)
            {
                // Only exceptions implementing IPropertyContainer contribute properties; for
                // others the field serializes as null.
                properties = propertyContainer.GetProperties();
            }

            if (!includeDebugInfo)
            {
                return new
                {
                    message,
                    type = exceptionType,
                    properties
                };

            }

            string stacktrace = ex.StackTrace;
            var inner = GetExceptionData(ex.InnerException, true);

            return new
            {
                message,
                type = exceptionType,
                properties,
                stacktrace,
                inner
            };

        }

        private ActionResult HandleLicenseError(ExceptionContext filterContext)
        {
            // Avoid IIS7 getting in the middle
            TryToSetResponseStatusCode(filterContext, HttpStatusCode.InternalServerError);

            ViewResult result = new ViewResult() { MasterName = CalculateMaster(filterContext) };
            result.ViewName = "~/Views/Error/LicenseError.cshtml";
            // Reuses the failing controller's ViewData, so whatever the action placed there is
            // available to the license view.
            result.ViewData = filterContext.Controller.ViewData;

            string message = filterContext.Exception.Message;
            if (!string.IsNullOrEmpty(message))
            {
                // Set only after ViewData is assigned, so the message lands in the dictionary the
                // view actually receives.
                result.ViewBag.Message = message;
            }

            return result;
        }

        private ActionResult HandleNotFound(ExceptionContext filterContext)
        {
            // Avoid IIS7 getting in the middle
            TryToSetResponseStatusCode(filterContext, HttpStatusCode.NotFound);

            var model = new ErrorModel()
            {
                Title = CalculateNotFoundTitle(filterContext),
                Message = CalculateNotFoundMessage(filterContext),
                StatusCode = 404
            };

            ViewResult result = new ViewResult() { MasterName = CalculateMaster(filterContext) };
            result.ViewName = "~/Views/error/index.cshtml";
            // ViewData is replaced before the ViewBag message is written; reversing these two
            // steps would lose the message.
            result.ViewData = new ViewDataDictionary<ErrorModel>(model);

            string message = filterContext.Exception.Message;
            if (!string.IsNullOrEmpty(message))
            {
                result.ViewBag.Message = message;
            }

            return result;

        }

        private static string CalculateNotFoundTitle(ControllerContext filterContext)
        {
            // The null-conditional keeps routes without a controller value on the generic path;
            // the comparison with "share" is exact and case-sensitive.
            var attemptedController = filterContext.RouteData.Values["controller"]?.ToString();

            if (attemptedController == "share")
            {
                return "404: " + global::Resources.ShareDialog.ShareNotFoundHeader;
            }

            return Properties.ErrorPages.PageNotFoundHeader;
        }

        private static string CalculateNotFoundMessage(ControllerContext filterContext)
        {
            var attemptedController = filterContext.RouteData.Values["controller"]?.ToString();

            if (attemptedController == "share")
            {
                return global::Resources.ShareDialog.ShareNotFoundMessage;
            }

            return Properties.ErrorPages.PageNotFoundMessage;
        }

        private string CalculateMaster(ControllerContext filterContext)
        {
            // The area comes from the route's DataTokens, not its Values; only the exact name
            // "Consent" selects the consent master, and any other or missing area uses the error
            // master.
            var attemptedArea = filterContext.RouteData.DataTokens["area"]?.ToString();
            if (attemptedArea == "Consent")
            {
                return "~/areas/consent/views/shared/consentmaster.cshtml";
            }


            return "~/views/error/master.cshtml";
        }

        private ActionResult HandleException(ExceptionContext filterContext)
        {
            Exception exception = filterContext.Exception;
            // Only QuasaRoDetailedException contributes a Description to the model; other
            // exceptions leave it unset.
            var ivException = exception as QuasaRoDetailedException;

            // DebugData holds the full exception text for the view, while Message is the top-level
            // exception's message only.
            var model = new ErrorModel()
            {
                Title = Properties.ErrorPages.AnErrorHasOccurred,
                Message = exception.Message,
                MoreInformation = Properties.ErrorPages.MoreInformationInLog,
                DebugData = exception.ToFullExceptionString()
            };

            if (ivException != null)
            {
                model.Description = ivException.Description;
            }

            TryToSetResponseStatusCode(filterContext, HttpStatusCode.InternalServerError);

            ViewResult result = new ViewResult() { MasterName = CalculateMaster(filterContext) };
            result.ViewName = "~/Views/error/index.cshtml";
            result.ViewData = new ViewDataDictionary<ErrorModel>(model);

            return result;
        }

        private static void TryToSetResponseStatusCode(ControllerContext filterContext, HttpStatusCode statusCode)
        {
            // Setting the status is wrapped because the setter can throw, for example once headers
            // have been sent; the failure is logged at debug level and otherwise ignored.
            try
            {
                // Avoid IIS7 getting in the middle                    
                if (filterContext.HttpContext.Response.StatusCode != (int)statusCode)
                {
                    filterContext.HttpContext.Response.StatusCode = (int)statusCode;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format(
                    "Failed to set response statusCode: Is: {0} but should be {1}",
                    filterContext.HttpContext.Response.StatusCode, statusCode), ex);
            }

            // Checked and set separately from the status code, so one failing does not stop the
            // other.
            try
            {
                //TrySkipIisCustomErrors - Only for IIS7
                if (!filterContext.HttpContext.Response.TrySkipIisCustomErrors)
                {
                    // Setting this tells IIS to pass the application's own error body through
                    // instead of replacing it with a custom error page.
                    filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("Failed to set TrySkipIisCustomErrors: Is: {0} but should be {1}",
                        filterContext.HttpContext.Response.TrySkipIisCustomErrors, true), ex);               
            }
        }

        /// <summary>
        /// Intentionally empty; IResultFilter requires the method, and all work happens after the
        /// result has executed.
        /// </summary>
        public void OnResultExecuting(ResultExecutingContext filterContext)
        {
            
        }

        public void OnResultExecuted(ResultExecutedContext filterContext)
        {
            // Results from ErrorController are left alone so the error pages it renders are not
            // rendered over again.
            if (filterContext.Controller.GetType() == typeof(ErrorController))
            {
                return;
            }

            // JSON results keep their own response body.
            if (filterContext.Result is JsonResult)
            {
                return;
            }

            var statusCode = filterContext.HttpContext.Response.StatusCode;
            // An HttpStatusCodeResult's own code wins over the response status, so an
            // HttpNotFoundResult is treated as 404 even if the response still reports another
            // value.
            HttpStatusCodeResult httpStatusCodeResult = filterContext.Result as HttpStatusCodeResult;
            if (httpStatusCodeResult != null)
            {
                statusCode = httpStatusCodeResult.StatusCode;
            }

            string title, message;
            string moreInformation = null;

            // Worked cases: 404 gives the not-found title and message, 500 gives the formatted
            // header and message containing 500 plus the log hint, and 200 or 302 return without
            // touching the response.
            if (statusCode >= 400 && statusCode < 600)
            {
                if (statusCode == 404)
                {
                    title = CalculateNotFoundTitle(filterContext);
                    message = CalculateNotFoundMessage(filterContext);
                }
                else
                {
                    title = string.Format(Properties.ErrorPages.HttpErrorCodeXHeader, statusCode);
                    message = string.Format(Properties.ErrorPages.HttpErrorCodeXMessage, statusCode);
                    moreInformation = Properties.ErrorPages.MoreInformationInLog;
                }

            }
            else
            {
                return;
            }

            var model = new ErrorModel()
            {
                Title = title,
                Message = message,
                MoreInformation = moreInformation,
                StatusCode = statusCode
            };

            ViewResult result = new ViewResult() { MasterName = CalculateMaster(filterContext) };
            result.ViewName = "~/Views/error/index.cshtml";
            result.ViewData = new ViewDataDictionary<ErrorModel>(model);

            // The action's result has already executed and can no longer be replaced, so the error
            // view is executed directly against the response.
            result.ExecuteResult(filterContext);

            // Repeated here because this path does not go through TryToSetResponseStatusCode.
            if (!filterContext.HttpContext.Response.TrySkipIisCustomErrors)
            {
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            }
        }

        /// <summary>
        /// One logger shared by every instance of the filter.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ErrorHandlerAttribute));

    }
}
