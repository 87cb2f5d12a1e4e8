/*
 * Adds an extension method that tells whether an HTTP module collection has a module registered
 * under a given name.
 */
using System.Linq;
using System.Web;

namespace QuasaRo.UI.Mvc.Extensions
{
    public static class HttpModuleCollectionExtensions
    {
        /// <summary>
        /// Checks if a HTTP module by given name is loaded
        /// </summary>
        public static bool ContainsModule(this HttpModuleCollection col, string name)
        {
            // The comparison uses default string equality, so it is exact and case-sensitive.
            return col.AllKeys.Contains(name);
        }
    }
}
