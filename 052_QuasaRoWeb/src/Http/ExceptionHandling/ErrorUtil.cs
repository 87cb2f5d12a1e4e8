using System.Text;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    /// <summary>
    /// Builds the text logged with an error: the request and the user it came from, either of
    /// which may be missing.
    /// </summary>
    internal static class ErrorUtil
    {
        public static StringBuilder GenerateErrorMessage(IHttpWebRequestInfo request, IPrincipalInfo principal)
        {
            var sb = new StringBuilder();
            if (request != null)
            {
                sb.AppendLine("Request: " + request.Method + " " + request.Uri);
                if (request.Referrer != null)
                {
                    sb.AppendLine("Referrer: " + request.Referrer);
                }
                sb.AppendLine("User agent: " + request.Agent);
                sb.AppendLine("User host address: " + request.UserHostAddress);
                if (request.QueryParameters != null)
                {
                    foreach (var parameter in request.QueryParameters)
                    {
                        sb.AppendLine("Query " + parameter.Key + ": " + parameter.Value);
                    }
                }
            }
            else
            {
                sb.AppendLine("Request: none");
            }

            if (principal != null)
            {
                sb.AppendLine("User: " + principal.Username + (principal.IsAuthenticated ? " (authenticated by " + principal.AuthenticationType + ")" : " (not authenticated)"));
            }
            else
            {
                sb.AppendLine("User: none");
            }

            return sb;
        }
    }
}
