/*
 * MVC exception filter, allowed on classes or methods, that turns an exception into a JSON body
 * with status 500. Marking the exception handled stops further error handling. The body carries an
 * Error flag, the exception's full type name and its message.
 */
using System;
using System.Web.Mvc;

namespace QuasaRo.EPiServer.Stores
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ConvertExceptionToJsonAttribute : FilterAttribute, IExceptionFilter
    {
        public void OnException(ExceptionContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }
            if (filterContext.Exception != null)
            {
                filterContext.ExceptionHandled = true;

                filterContext.HttpContext.Response.Clear();
                // Keeps IIS from replacing the 500 response with its own custom error page, so the
                // client receives the JSON.
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                filterContext.HttpContext.Response.StatusCode = 500;

                filterContext.Result = new JsonResult
                {
                    Data = new { Error = true, ExceptionType = filterContext.Exception.GetType().FullName, Message = filterContext.Exception.Message },
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
            }
        }
    }
}
