/*
 * Builds an identity by putting the settings' identity prefix in front of a key; prefix "a_" and
 * key "b" give "a_b".
 */
using System;
using System.Configuration;
using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Configuration
{
    public static class ApplicationSettingsExtensions
    {
        [Obsolete("Replace with QuasaRoCommonConfigUtil.Options.IdentityPrefix+key instead")]
        public static string CreateIdentity(this ApplicationSettings applicationSettings, string key) => applicationSettings.IdentityPrefix + key;
    }
}
