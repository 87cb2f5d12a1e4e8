using System;
using System.Linq;
using System.Web;
using System.Web.Routing;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.Common.Web
{
    /// <summary>
    /// A HttpHandler used to execute custom code in ASP.Net when a match is
    /// made within <see cref="System.Web.Routing.RouteTable.Routes" />
    /// </summary>
    /// <remarks>
    /// <p>
    /// This class is different from a <see cref="System.Web.Routing.IRouteHandler" /> because the route match doesn't get invoked
    /// when a handler is invoked - instead the code is handed routing data to extract the information it needs.
    /// </p>
    /// <p>
    /// To do this we create the url manually via <see cref="System.Web.Routing.RouteTable.Routes" /> and
    /// it's the output <see cref="System.Web.Routing.VirtualPathData" /> that is used to generate a url, based on the route
    /// patterns created from the <see cref="HandlerPath"/>.
    /// </p>
    /// <p>
    /// This class is also different from a <see cref="System.Web.IHttpHandler" /> because it doesn't try to map it's path to any actual
    /// file path, this works in conjunction with <see cref="NonMappingRoute" /> which never matches a Url pattern
    /// and merely acts as a url generator.
    /// </p>
    /// </remarks>
    /// <seealso cref="System.Web.Routing.IRouteHandler" />
    /// <seealso cref="System.Web.IHttpHandler" />
    public abstract class RouteHandlerBase : HttpHandlerBase, IRouteHandler
    {
        /// <summary>
        /// Always ends with '/' and never starts with '/' or '~', so it can be appended after a
        /// leading "/" or joined directly with "{*value}".
        /// </summary>
        private readonly string _handlerPath;

        /// <summary>
        /// Gets the handler path.
        /// </summary>
        /// <value>The handler path.</value>
        protected string HandlerPath
        {
            get { return _handlerPath; }
        }


        /// <summary>
        /// The path must be relative: it may not start with '/' or '~' and may not contain '?'. An
        /// empty path is allowed. Null throws ArgumentNullException.
        /// </summary>
        protected RouteHandlerBase(string path)
        {
            if (path == null) throw new ArgumentNullException("path");

            char[] illegalChars = new[] { '/', '~' };

            // For example "images/thumb" is accepted, but "/images" or "~/images" throws.
            if (path.Length > 0 && illegalChars.Any(c => c == path[0]))
            {
                throw new ArgumentException(
                    "The supplied path cannot start with any of the following characters; " +
                    illegalChars.Select(c => "'" + c + "'").Aggregate((a, b) => a + "," + b),
                    "path");
            }

            if (path.IndexOf('?') > -1)
            {
                throw new ArgumentException("The supplied path cannot contain  a '?' character.");
            }

            // we must set the path to a formatted path ("/" starts chain of classes for url generation, and ensures
            // file extensions are removed correctly"
            _handlerPath = QuasaRo.Common.Lib.Web.VirtualPathUtility.AppendTrailingSlash(path);
        }

        /// <summary>
        /// Provides the object that processes the request.
        /// </summary>
        /// <returns>
        /// An object that processes the request.
        /// </returns>
        /// <param name="requestContext">An object that encapsulates information about the request.</param>
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // The same instance serves every request, so subclasses must not keep per-request
            // state in fields.
            return this;
        }

        /// <summary>
        /// A helper method which creates a NonMappingRoute instance with the Url
        /// pattern in relation to the current <see cref="HandlerPath" />
        /// </summary>
        public RouteBase CreateRoute()
        {
            // create a route with a simple wildcard that simply puts all url information after the handler url
            // path into a value called "value" which we'll retrieve later in the RequestContext
            return new NonMappingRoute(_handlerPath + "{*value}", this);
        }

        /// <summary>
        /// Gets the local path.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <returns></returns>
        protected string GetLocalPath(string url)
        {
            string localPath = null;
            string matchedRoute = "/" + HandlerPath;

            int startIndex = url.IndexOf(matchedRoute, StringComparison.InvariantCultureIgnoreCase);
            if (startIndex >= 0)
            {
                localPath = url.Substring(startIndex + matchedRoute.Length);
            }

            return localPath;
        }

        /// <summary>
        /// Returns the url up to and including the matched "/" plus HandlerPath, or null. For
        /// "/app/media/a/b.jpg" the result is "/app/media/".
        /// </summary>
        protected string GetHandlerBaseUrl(string url)
        {
            string localPath = null;
            string matchedRoute = "/" + HandlerPath;

            int startIndex = url.IndexOf(matchedRoute, StringComparison.InvariantCultureIgnoreCase);
            if (startIndex >= 0)
            {
                localPath = url.Substring(0, startIndex + matchedRoute.Length);
            }

            return localPath;
        }
    }
}
