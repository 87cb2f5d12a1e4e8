/*
 * Holds a security manager configuration as a raw JSON string and turns it into a typed object
 * with camel-case property names when GetConfiguration is called.
 */
using QuasaRo.Common.Serialization;

namespace QuasaRo.Web.Security
{
  public class JsonSecurityManagerConfiguration : ISecurityManagerConfiguration
  {
    private readonly string _json;

    public JsonSecurityManagerConfiguration(string json)
    {
      _json = json;
    }

    public T GetConfiguration<T>()
    {
      // The JSON is deserialized anew on every call; no result is cached.
      return JsonConverter.CamelCase.Deserialize<T>(_json);
    }

    public string this[string key]
    {
      get { throw new System.NotImplementedException(); }
      set { throw new System.NotImplementedException(); }
    }
  }
}
