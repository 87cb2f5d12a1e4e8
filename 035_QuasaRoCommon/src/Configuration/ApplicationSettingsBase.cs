/*
 * Resolves raw app settings for derived settings classes by checking an environment variable
 * before the name/value collection chosen once at construction. The typed helpers convert that
 * same raw string, so an environment value overrides the config file for every type.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using QuasaRo.Common.Lib;

namespace QuasaRo.Common.Configuration
{
    [Serializable]
    public class ApplicationSettingsBase
    {
        public const string AppSettingsPrefix = "iv" + ":";
        public const string ApiPath = "apiv2";
        public const string CurrentUserApiPath = "api";
        private readonly NameValueCollection _appSettings;


        protected ApplicationSettingsBase(NameValueCollection appSettings = null)
        {
            if (appSettings == null)
            {
                appSettings = ConfigurationManager.AppSettings;
            }
            _appSettings = appSettings;
        }

        protected string GetAppSetting(string key)
        {
            // For key "iv:identityPrefix" the variable "APPSETTING_iv:identityPrefix" is read
            // first; only null (unset) falls through, so an empty variable still wins.
            string val = Environment.GetEnvironmentVariable("APPSETTING_" + key);
            if (val != null)
            {
                return val;
            }
            val = _appSettings[key];
            return val;
        }

        protected bool GetAppSettingAsBool(string key, bool defaultValue = false) => StringConverterUtil.ConvertToBool(GetAppSetting(key), defaultValue);

        protected long GetAppSettingAsLong(string key, long defaultValue = 0) => StringConverterUtil.ConvertToLong(GetAppSetting(key), defaultValue);

        protected int GetAppSettingAsInt(string key, int defaultValue = 0) => StringConverterUtil.ConvertToInt(GetAppSetting(key), defaultValue);
    }
}
