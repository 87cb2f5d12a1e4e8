/*
 * Obtains and caches an OAuth access token by posting a client-credentials form to the service's
 * oauth/token endpoint. It authenticates with the SDK user's basic credentials and can ask to
 * impersonate a user, roles or claims. GetAuthToken returns the cached "type token" string. It
 * calls RequestAccessToken only when renewal is forced, the expiry time has passed or no token is
 * held, and repeats that check under a lock so concurrent callers trigger a single request.
 * RequestAccessToken builds the body through GetFormUrlEncodedContent and Encode, then
 * deserializes the JSON reply into an AccessToken. ClearAuthToken drops the cached string so the
 * next GetAuthToken fetches a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace QuasaRo.Client.Authentication
{   
    public class IvOAuthTokenUtil : IAuthTokenUtil
    {
        /// <summary>
        /// Shared by all instances and created on first use through the Logger property.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// Guards _authToken. GetAuthToken and ClearAuthToken both take it, and C# locks are
        /// reentrant, so GetAuthToken can call ClearAuthToken while holding it.
        /// </summary>
        private readonly object _authTokenLock = new object();

        /// <summary>
        /// Holds the full header value, e.g. "Bearer abc" for TokenType "Bearer" and Token "abc".
        /// Null means a new token must be requested.
        /// </summary>
        private string _authToken;
        /// <summary>
        /// Optional impersonation inputs fixed at construction. Null or empty values leave the
        /// matching form fields out of the request.
        /// </summary>
        private readonly IList<string> _roles;
        private readonly string _actAsUser;
        private readonly IList<Claim> _claims;
        private readonly QuasaRoClientOptions _options;

        private static ILogger Logger => _logger ?? (_logger = LogUtil.Logger<IvOAuthTokenUtil>());

        /// <summary>
        /// Local time after which the cached token is no longer reused. ClearAuthToken leaves it
        /// unchanged, but a null _authToken alone is enough to force a new request.
        /// </summary>
        public DateTime TokenExpires { get; private set; }

        [Obsolete("Not used anymore")]
        public ClientConfigurationSection ClientConfiguration { get; }

        public IvOAuthTokenUtil(QuasaRoClientOptions options, string actAsUser = null, IList<string> roles = null, IList<Claim> claims = null)
        {            
            _actAsUser = actAsUser;
            _roles = roles;
            _claims = claims;
            _options = options;
        }

        public string GetAuthToken()
        {
            return GetAuthToken(false);
        }

        public string GetAuthToken(bool forceRenew)
        {
            // This first check runs without the lock, so the common case of a valid cached token
            // stays cheap.
            if (forceRenew || TokenExpires < DateTime.Now || _authToken == null)
            {
                lock (_authTokenLock)
                {
                    // Repeated under the lock because another thread may have renewed the token
                    // while this one waited.
                    if (forceRenew || TokenExpires < DateTime.Now || _authToken == null)
                    {
                        ClearAuthToken();

                        var accessToken = RequestAccessToken();
                        // If no token comes back, _authToken stays null, null is returned, and the
                        // next call tries again.
                        if (accessToken != null)
                        {
                            _authToken = accessToken.TokenType + " " + accessToken.Token;
                            // ExpiresIn is read as seconds: 3600 makes the token reusable for one
                            // hour from now.
                            TokenExpires = DateTime.Now.AddSeconds(accessToken.ExpiresIn);
                        }
                    }
                }
            }

            return _authToken;
        }

        public void ClearAuthToken()
        {
            lock (_authTokenLock)
            {
                _authToken = null;
            }
        }


        /// <summary>
        /// Every failure, including the missing SdkUser check, is rethrown as a QuasaRoException
        /// that names the token URI.
        /// </summary>
        public AccessToken RequestAccessToken() 
        {
            // GetApiUri throws when no URL is configured. That happens before the try block, so
            // that error is not wrapped.
            var apiUri = _options.GetApiUri();
            var accessTokenUri = UriUtil.GetServiceUri(apiUri.ToString(), "oauth/token");

            try
            {
                var request = WebRequest.CreateHttp(accessTokenUri);
                if (request == null)
                {
                    throw new ApplicationException(string.Format("Cannot create request for {0}", accessTokenUri));
                }

                // HttpWebRequest timeouts are in milliseconds, so this is just over ten seconds.
                request.Timeout = 10001;
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.Method = "POST";

                if (_options.SdkUser == null)
                {
                    throw new QuasaRoException("Missing configuration for SdkUser");
                }
                
                request.Headers.Add(HttpRequestHeader.Authorization, HttpBasicAuthUtil.CreateBasicAuthHeaderValue(_options.SdkUser.Username, _options.SdkUser.Password));

                // With actAsUser "u1" and no roles or claims, the body becomes
                // grant_type=client_credentials&impersonate_as=u1.
                var collection = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials")
                };
                if (!string.IsNullOrEmpty(_actAsUser))
                {
                    collection.Add(new KeyValuePair<string, string>("impersonate_as", _actAsUser));
                }

                if (_roles != null && _roles.Count > 0)
                {
                    var rolesParameterValue = _roles.Csv();
                    collection.Add(new KeyValuePair<string, string>("roles", rolesParameterValue));
                }

                if (_claims?.Count > 0)
                {
                    // A claim of type "dept" and value "sales" becomes dept=sales before the list
                    // is joined by Csv. Encode later turns each = in the value into %3D.
                    var claimsParameterValue = _claims.Select(c => c.Type + "=" + c.Value).Csv();
                    collection.Add(new KeyValuePair<string, string>("impersonate_claims", claimsParameterValue));
                }

                var content = GetFormUrlEncodedContent(collection);
                Logger?.LogTrace($"RequestAccessToken: {accessTokenUri}{Environment.NewLine}{content}");

                var postData = Encoding.UTF8.GetBytes(content);
                using (Stream requestStream = request.GetRequestStream()) 
                {
                    requestStream.Write(postData, 0, postData.Length);
                }

                HttpWebResponse response = null;
                try
                {
                    // GetResponse throws WebException for error status codes, and the outer catch
                    // wraps it. The check below covers other non-200 codes that do not throw, such
                    // as 204.
                    response = (HttpWebResponse) request.GetResponse();

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new QuasaRoException(string.Format("Request access token failed: {0}; {1}", response.StatusCode, response.StatusDescription));
                    }

                    var responseString = response.ReadAllContentAsString();
                    if (responseString == null)
                    {
                        throw new QuasaRoException("No response received");
                    }
                    Logger?.LogTrace("Response received");

                    return JsonConvert.DeserializeObject<AccessToken>(responseString);
                }
                finally
                {
                    // Closes the response whether parsing succeeded or threw.
                    response?.Close();
                }
            }
            catch (Exception e)
            {
                // The caught exception, including the one raised for a non-200 status, is kept as
                // the inner exception.
                throw new QuasaRoException(string.Format("Unable to request access token @ {0}.", accessTokenUri), e);
            }
        }
        
        /// <summary>
        /// Joins the pairs in the given order as key=value separated by &amp;. For example, a roles
        /// value "a b" after grant_type gives grant_type=client_credentials&amp;roles=a+b.
        /// </summary>
        private static string GetFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
        {
            if (nameValueCollection == null)
            {
                throw new ArgumentNullException("nameValueCollection");
            }
           
            var stringBuilder = new StringBuilder();
            foreach (var valuePair in nameValueCollection)
            {                
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append('&');
                }

                stringBuilder.Append(Encode(valuePair.Key));
                stringBuilder.Append('=');
                stringBuilder.Append(Encode(valuePair.Value));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Percent-encodes with Uri.EscapeDataString, then swaps %20 for + as form encoding
        /// expects, so "a b&amp;c" becomes "a+b%26c". Null or empty input gives an empty string, so
        /// the pair still appears as "key=".
        /// </summary>
        private static string Encode(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {                
                return Uri.EscapeDataString(data).Replace("%20", "+");
            }

            return string.Empty;
        }
    }    
}
