/*
 * A route that still matches incoming requests through the base Route, but always returns null
 * from GetVirtualPath, so it never produces a URL during URL generation; Path keeps the original
 * URL pattern.
 */
using System.Web.Routing;

namespace QuasaRo.Common.Lib.Web
{
    public class NonMappingRoute : Route
    {
        private readonly string _path;

        public string Path
        {
            get { return _path; }
        }

        public NonMappingRoute(string url, IRouteHandler handler)
            : base(url, handler) 
        {
            _path = url;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext,
                                                       RouteValueDictionary values)
        {
           return null;
        }
    }
}
