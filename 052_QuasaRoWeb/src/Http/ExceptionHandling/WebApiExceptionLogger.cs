/*
 * Web API exception logger: for each exception that Web API reports, it wraps the request and the
 * current user's principal, builds a message through ErrorUtil, and logs that message at error
 * level with the exception.
 */
using QuasaRo.Core.Common.Logging;
using System.Web.Http.ExceptionHandling;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    public class WebApiExceptionLogger : ExceptionLogger
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(WebApiExceptionLogger));

        public override void Log(ExceptionLoggerContext context)
        {
            string logMessage = ErrorUtil.GenerateErrorMessage(
                HttpRequestMessageWrapper.Wrap(context.Request),
                PrincipalWrapper.Wrap(Core.Common.Security.IvSecurity.CurrentUser.Principal)).ToString();

            Logger.Error(logMessage, context.Exception);
        }
    }
}
