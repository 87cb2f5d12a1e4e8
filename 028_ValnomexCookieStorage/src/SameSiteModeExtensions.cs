/*
 * Maps a nullable OWIN SameSiteMode, such as HttpCookieSettingsUtil.SameSite, onto the matching
 * System.Web.SameSiteMode member.
 */
using System;
using Microsoft.Owin;

namespace Valnomex.CookieStorage
{
    public static class SameSiteModeExtensions
    {
        public static System.Web.SameSiteMode ToSystemWebSameSiteMode(this SameSiteMode? sameSiteMode)
        {
            System.Web.SameSiteMode mode;
            // A null mode, which HttpCookieSettingsUtil returns when nothing is configured, maps
            // to Lax rather than to no attribute.
            if (sameSiteMode == null)
            {
                //Use default mode
                return System.Web.SameSiteMode.Lax;
            }

            switch (sameSiteMode)
            {
                case SameSiteMode.None:
                    mode = System.Web.SameSiteMode.None;
                    break;
                case SameSiteMode.Strict:
                    mode = System.Web.SameSiteMode.Strict;
                    break;
                case SameSiteMode.Lax:
                    mode = System.Web.SameSiteMode.Lax;
                    break;
                default:
                    // Reached only for a value outside the three defined members, such as an
                    // integer cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(sameSiteMode), sameSiteMode, null);
            }

            return mode;
        }
    }
}
