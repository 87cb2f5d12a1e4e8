using System.Web.Routing;

namespace QuasaRo.EPiServer.Common.Handlers
{
    /// <summary>
    /// This class is used to skip processing certain routes while evaluating routes when calling GetRouteData 
    /// from the <see cref="UrlRoutingModule"/> or calling GetVirtualPath from the <see cref="RouteCollection.GetVirtualPath(RequestContext, RouteValueDictionary)"/>. 
    /// This is used to determine if we should use quasaro or the statuscodehandler(or others) to handle a specific route.
    /// 
    /// The check is based on type so subtypes of this class will be used, if somebody set a route to a subtype 
    /// and still want the expected behaviour a new class checking more specifically have to be implemented and set up to handle it.
    /// </summary>
    [System.Obsolete("Use QuasaRo.Common.Lib.Web.NonMappingRoute instead")]
    public class NonMappingRoute : Route
    {
        /// <summary>
        /// Only forwards the url pattern and handler to Route; incoming requests are matched the
        /// same way as any other route.
        /// </summary>
        public NonMappingRoute(string url, IRouteHandler handler) : base(url, handler) { }

        /// <summary>
        /// Returning null makes the route collection skip this route when building outgoing links,
        /// so link generation falls through to later routes.
        /// </summary>
        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;
        }
    }
}
