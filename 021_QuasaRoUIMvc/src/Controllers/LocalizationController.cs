/*
 * Generates a JavaScript file that sets QuasaRoUi.Localization.Texts to the strings in the
 * App_GlobalResources assembly for one culture. The strings are grouped by resource file: each
 * qualifying manifest resource becomes a nested object of key-to-text pairs. The response is
 * output-cached for a week, varying by the Accept-Language header.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class LocalizationController : Controller
    {
        // Optimised for less network traffic with client-side caching since the texts hardly ever change per locale.
        [OutputCache(VaryByHeader = "Accept-Language", Duration = 60 * 60 * 24 * 7)]
        public ActionResult Texts(string culture)
        {
            // A blank culture falls back to the current thread's culture; an unknown culture name
            // makes GetCultureInfo throw CultureNotFoundException.
            var cultureInfo = !String.IsNullOrWhiteSpace(culture) ? CultureInfo.GetCultureInfo(culture) : CultureInfo.CurrentCulture;

            //Build string
            var sb = new StringBuilder(
                $"//Localization texts for {cultureInfo}\r\n" +
                "(function(ns){var l=ns.Localization=ns.Localization||{};l.Texts={");
            var translationsAssembly = Assembly.Load("App_GlobalResources");
            var manifestNames = translationsAssembly.GetManifestResourceNames();
            var first = true;
            foreach (var manifestName in manifestNames)
            {
                var names = manifestName.Split('.');
                // Only manifest names with exactly three dot-separated parts are used, and the
                // middle part is the resource type; a name with more dots is skipped.
                if (names.Length == 3) // e.g. Resources.MediaItemDescription.resources
                {
                    var resourceType = names[1];
                    var rm = new ResourceManager("Resources." + resourceType, translationsAssembly);
                    // Writes 'Type':{ with a leading comma for every group but the first; the
                    // doubled brace produces one literal brace.
                    sb.AppendFormat("{1}'{0}':{{", HttpUtility.JavaScriptStringEncode(resourceType), first ? "" : ",");
                    // Keys come from the neutral set; each value is looked up with fallback, so missing
                    // translations come from the parent or neutral culture.
                    var resourceSet = rm.GetResourceSet(CultureInfo.InvariantCulture, true, true);
                    var firstEntry = true;
                    foreach (DictionaryEntry entry in resourceSet)
                    {
                        // Each pair is written as 'Key':'Text', with both parts JavaScript-escaped
                        // so that quotes or line breaks cannot end the literal, giving for example
                        // 'MediaItemDescription':{'Title':'Titel','Size':'Größe'}.
                        sb.AppendFormat("{2}'{0}':'{1}'", HttpUtility.JavaScriptStringEncode(entry.Key.ToString()),
                            HttpUtility.JavaScriptStringEncode(rm.GetObject(entry.Key.ToString(), cultureInfo).ToString()), firstEntry ? "" : ",");
                        firstEntry = false;
                    }
                    sb.Append("}");
                    first = false;
                }
            }
            sb.Append("};})(window.QuasaRoUi=window.QuasaRoUi||{});");
            //End 'build string'

            return JavaScript(sb.ToString());
        }
    }
}
