using Newtonsoft.Json;

namespace QuasaRo.Common.Extensions
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The object as JSON with Json.NET's default settings.
        /// </summary>
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
