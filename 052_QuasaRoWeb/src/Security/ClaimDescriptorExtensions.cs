using System.Globalization;
using QuasaRo.Common.Security;
using QuasaRo.Web.Properties;

namespace QuasaRo.Web.Security
{
    public static class ClaimDescriptorExtensions
    {
        /// <summary>
        /// The display name in the given culture (the current UI culture when null); a name with
        /// no translation is returned as it is.
        /// </summary>
        public static string TranslateDisplayName(this IClaimDescriptor descriptor, CultureInfo culture = null)
        {
            if (string.IsNullOrEmpty(descriptor?.DisplayName))
            {
                return descriptor?.DisplayName;
            }

            return DisplayNames.ResourceManager.GetString(descriptor.DisplayName, culture ?? CultureInfo.CurrentUICulture) ?? descriptor.DisplayName;
        }
    }
}
