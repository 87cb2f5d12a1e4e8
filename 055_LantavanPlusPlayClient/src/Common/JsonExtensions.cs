using System.Text.Json;

namespace Lantavan.Plus.Play.Common
{
    public static class JsonExtensions
    {
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Reads JSON text into a T; empty text gives a new T.
        /// </summary>
        public static T Parse<T>(this string json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new T();
            }

            return JsonSerializer.Deserialize<T>(json, ReadOptions) ?? new T();
        }
    }
}
