/*
 * Exceptions carry an OAuth error body that ToJsonResponse turns into JSON. The base constructor
 * fills the body from a code and a message, and each subclass fixes the code from OAuthErrorCodes
 * so callers pass only the message.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.Host.OAuth
{
    /// <summary>
    /// http://tools.ietf.org/html/rfc6749#section-5.2
    /// </summary>
    public class OAuthErrorData
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
        [JsonProperty("error_uri")]
        public Uri ErrorUri { get; set; }
    }

    public class OAuthException : Exception
    {
        /// <summary>
        /// Settable, so a caller can replace the body or add ErrorUri after construction;
        /// ToJsonResponse serializes whatever it holds at call time.
        /// </summary>
        public OAuthErrorData OAuthErrorData { get; set; }

        public OAuthException(string errorCode, string message) : base(message)
        {
            // The message doubles as the exception text and error_description, so it also reaches
            // the JSON response.
            OAuthErrorData = new OAuthErrorData { Error = errorCode, ErrorDescription = message };
        }

        /// <summary>
        /// Null and default values are dropped, so an unset ErrorUri or a null description is left
        /// out rather than written as null.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None
        };

        public string ToJsonResponse()
        {
            return JsonConvert.SerializeObject(OAuthErrorData, Settings);
        }
    }

    internal class OAuthInvalidClientException : OAuthException
    {
        public OAuthInvalidClientException(string message) : base(OAuthErrorCodes.InvalidClient, message)
        {
        }
    }

    internal class OAuthInvalidGrantException : OAuthException
    {
        public OAuthInvalidGrantException(string message) : base(OAuthErrorCodes.InvalidGrant, message)
        {
        }
    }

    internal class OAuthInvalidRequestException : OAuthException
    {
        public OAuthInvalidRequestException(string message) : base(OAuthErrorCodes.InvalidRequest, message)
        {
        }
    }

    internal class OAuthUnsupportedGrantTypeException : OAuthException
    {
        public OAuthUnsupportedGrantTypeException(string message) : base(OAuthErrorCodes.UnsupportedGrantType, message)
        {
        }
    }
}
