/*
 * Extension methods that read a configuration value by key as text and convert it to bool,
 * defaulting to false, or to TimeSpan with a default the caller gives.
 */
using System;
using QuasaRo.Common.Lib;

namespace QuasaRo.Web.Security
{
  public static class SecurityManagerConfigurationExtensions
  {
    public static bool GetAsBool(this ISecurityManagerConfiguration config, string key)
    {
      return StringConverterUtil.ConvertToBool(config[key], false);
    }

    public static TimeSpan GetAsTimeSpan(this ISecurityManagerConfiguration config, string key, TimeSpan defaultValue)
    {
      return StringConverterUtil.ConvertToTimeSpan(config[key], defaultValue);
    }
  }
}
