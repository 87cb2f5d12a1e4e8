/*
 * Carries the security manager type name and its configuration text, parsed from and serialized to
 * camel-case JSON. GenerateSecurityManagerConfiguration picks the configuration wrapper by the
 * shape of that text.
 */
using QuasaRo.Common.Lib;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Web.Security
{
  public class SecurityManagerFactoryConfiguration
  {
    /// <summary>
    /// SecurityManager type
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// The configuration, connectionstring or json
    /// </summary>
    public string Configuration { get; set; }

    public ISecurityManagerConfiguration GenerateSecurityManagerConfiguration()
    {
      if (string.IsNullOrWhiteSpace(Configuration))
      {
        return null;
      }

      // Text that is not a JSON object, e.g. "key1=a;key2=b", becomes a connection-string builder,
      // while text like "{...}" becomes a JSON configuration.
      if (!StringUtil.IsJsonObject(Configuration))
      {
        // Assume connectionstring
        return new SecurityManagerConnectionStringBuilder(Configuration);
      }

      return new JsonSecurityManagerConfiguration(Configuration);
    }

    public static SecurityManagerFactoryConfiguration Parse(string json)
    {
      if (!string.IsNullOrWhiteSpace(json))
      {
        return JsonConverter.CamelCase.Deserialize<SecurityManagerFactoryConfiguration>(json);
      }
      // Blank JSON yields an empty configuration, which makes the factory fall back to its
      // defaults.
      return new SecurityManagerFactoryConfiguration();
    }

    public string ToJson()
    {
      return JsonConverter.CamelCase.Serialize(this);
    }
  }
}
