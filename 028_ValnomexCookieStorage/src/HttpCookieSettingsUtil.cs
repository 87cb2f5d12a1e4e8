/*
 * Supplies the SameSite and Secure attributes applied to cookies, reading configuration on first
 * access and caching the result in static fields for the process. SameSite prefers the common
 * config option and falls back to the sameSite attribute of system.web/httpCookies. Secure comes
 * from that section's requireSSL.
 */
using System;
using System.Configuration;
using System.Web.Configuration;
using QuasaRo.Common.Extensions;
using Microsoft.Owin;

namespace Valnomex.CookieStorage
{
    public static class HttpCookieSettingsUtil
    {
        private static SameSiteMode? _sameSite;
        /// <summary>
        /// A separate flag is needed because null is a valid cached SameSite result, meaning no
        /// attribute is configured.
        /// </summary>
        private static bool _sameSiteChecked = false;
        private static bool? _secure;

        public static SameSiteMode? SameSite
        {
            get
            {
                if (_sameSiteChecked == false)
                {
                    _sameSite = GetSameSiteMode();
                    _sameSiteChecked = true;
                }
                return _sameSite;
            }
        }

        public static bool Secure
        {
            // The assignment expression both caches the flag and yields it, so configuration is
            // read only on the first access.
            get { return _secure ?? (bool) (_secure = GetSecureFlag()); }
        }

        private static bool GetSecureFlag()
        {
            var cookiesSection = ConfigurationManager.GetSection("system.web/httpCookies") as HttpCookiesSection;

            if(cookiesSection != null)
            {
                return cookiesSection.RequireSSL;
            }

            // Without an httpCookies section, cookies are not marked Secure.
            return false;
        }

        private static SameSiteMode? GetSameSiteMode()
        {
            //Force use of specific SameSite value in header. Intended for avoiding browser problems
            //with cross site cookies. 
            var sameSiteMode = ParseSameSiteMode(QuasaRoCommonConfigUtil.Options.AuthSameSiteCookieMode);
            if (sameSiteMode.HasValue)
            {
                return sameSiteMode.Value;
            }

            var cookiesSection = ConfigurationManager.GetSection("system.web/httpCookies") as HttpCookiesSection;
            // Read through the section's property table: Mono's System.Web has no SameSite property
            // (System.Web.SameSiteMode), and naming it fails the whole method there.
            return ParseSameSiteMode(cookiesSection?.ElementInformation.Properties["sameSite"]?.Value?.ToString());
        }

        private static SameSiteMode? ParseSameSiteMode(string s)
        {
            if (String.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            // Matching ignores case, so "Strict" and "STRICT" both give Strict. Unknown text gives
            // null, like blank input, so GetSameSiteMode then falls back to the httpCookies
            // section.
            switch (s.ToLowerInvariant())
            {
                case "lax":
                    return SameSiteMode.Lax;
                case "strict":
                    return SameSiteMode.Strict;
                case "none":
                    return SameSiteMode.None;
                default:
                    return null;
            }
        }
    }
}
