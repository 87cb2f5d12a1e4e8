using System;
using Newtonsoft.Json;

namespace QuasaRo.Common.Security.OAuth
{
    /// <summary>
    /// The error body of an OAuth 2.0 error response (RFC 6749 section 5.2).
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

    /// <summary>
    /// An OAuth error with its standard error code; the message is the description sent to the
    /// client.
    /// </summary>
    public class OAuthException : Exception
    {
        public OAuthErrorData OAuthErrorData { get; set; }

        public OAuthException(string errorCode, string message) : base(message)
        {
            OAuthErrorData = new OAuthErrorData { Error = errorCode, ErrorDescription = message };
        }
    }

    public class OAuthInvalidClientException : OAuthException
    {
        public OAuthInvalidClientException(string message) : base(OAuthErrorCodes.InvalidClient, message)
        {
        }
    }

    public class OAuthInvalidGrantException : OAuthException
    {
        public OAuthInvalidGrantException(string message) : base(OAuthErrorCodes.InvalidGrant, message)
        {
        }
    }

    public class OAuthInvalidRequestException : OAuthException
    {
        public OAuthInvalidRequestException(string message) : base(OAuthErrorCodes.InvalidRequest, message)
        {
        }
    }

    public class OAuthUnsupportedResponseTypeException : OAuthException
    {
        public OAuthUnsupportedResponseTypeException(string message) : base(OAuthErrorCodes.UnsupportedResponseType, message)
        {
        }
    }
}
