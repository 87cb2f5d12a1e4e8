/*
 * Reads ASP.NET global and local resources through HttpContext and casts them to T, so a stored
 * value of another type throws InvalidCastException.
 */
using System.Web;
using QuasaRo.UI.Mvc.Core;

namespace QuasaRo.UI.Mvc.Resources
{
    public class WebResourceProvider : IResourceProvider
    {
        public T GetGlobalResourceValue<T>(string classKey, string resourceKey)
        {
            return (T) HttpContext.GetGlobalResourceObject(classKey, resourceKey);
        }

        public T GetLocalResourceValue<T>(string classKey, string resourceKey)
        {
            return (T) HttpContext.GetLocalResourceObject(classKey, resourceKey);
        }
    }
}
