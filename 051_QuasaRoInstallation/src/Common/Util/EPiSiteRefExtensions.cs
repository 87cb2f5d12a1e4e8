/*
 * Replaces every "[appdatapath]" in a string, in any letter case, with the site's VppPath. Null or
 * empty input is returned unchanged.
 */
using System.Text.RegularExpressions;
using QuasaRo.Installation.Common.Interface;

namespace QuasaRo.Installation.Common.Util
{
    public static class EPiSiteRefExtensions
    {
        public static string ExpandEPiServerPathVariables(this IEPiSiteRef epiSiteRef,string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            value = Regex.Replace(value,
                               @"\[appdatapath\]",
                               epiSiteRef.VppPath,
                               RegexOptions.IgnoreCase
                );
         return value;
        }
    }
}
