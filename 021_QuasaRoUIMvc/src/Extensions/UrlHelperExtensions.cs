/*
 * Builds an HTML script tag that loads the localization texts for the current UI language.
 */
using System.Globalization;
using System.Web.Mvc;
using System.Web.Routing;

namespace QuasaRo.UI.Mvc.Extensions
{
    /// <summary>
    /// Url helper extension methods.
    /// </summary>
    public static class UrlHelperExtensions
    {
        public static string GenerateLocalizationTextScriptLink(this UrlHelper url)
        {
            // The culture is the two-letter code, so "sv-SE" yields "sv"; the empty Area keeps the
            // link outside any current MVC area.
            var strScriptUrl = url.Action("texts", "Localization",
                new RouteValueDictionary
                {
                    {
                        "culture", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                    },
                    {
                        "Area", ""
                    }
                });
            return "<script type='text/javascript' src='" + strScriptUrl + "'></script>";
        }
    }
}
