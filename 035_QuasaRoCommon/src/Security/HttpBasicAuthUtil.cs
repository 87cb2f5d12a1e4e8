using System;
using System.Text;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// HTTP Basic authentication header values: "Basic " + base64(UTF-8 "user:password").
    /// </summary>
    public static class HttpBasicAuthUtil
    {
        private const string Scheme = "Basic";

        public static string CreateBasicAuthHeaderValue(string username, string password)
        {
            return Scheme + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        }

        /// <summary>
        /// User name and password from a header value, with or without the "Basic " scheme; null
        /// when the value is not valid base64 or holds no ':'. The password may contain ':'.
        /// </summary>
        public static string[] ParseBasicAuthHeader(string headerValue)
        {
            if (string.IsNullOrWhiteSpace(headerValue))
                return null;
            var value = headerValue.Trim();
            if (value.StartsWith(Scheme + " ", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(Scheme.Length + 1).Trim();
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return null;
            }
            var colon = text.IndexOf(':');
            if (colon < 0)
                return null;
            return new[] { text.Substring(0, colon), text.Substring(colon + 1) };
        }
    }
}
