/*
 * Wraps a RestSharp client that calls the service with a bearer token. The token is obtained by
 * posting the client id and secret over basic auth to the token endpoint. Each protected Call
 * helper follows the same path: fetch a token if none is cached, attach it, send, and on a 401
 * clear the cached token and send once more. Any remaining non-success response is then turned
 * into ApiErrorException. The cached token is shared by all calls on one instance, and Dispose
 * releases the RestClient.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lantavan.Plus.Play.Common;
using Lantavan.Plus.Play.Common.Data;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Authenticators.OAuth2;

namespace Lantavan.Plus.Play.Client
{
    public class LantavanPlayClientBase: IDisposable
    {
        /// <summary>
        /// The token is reused by every call until a 401 clears it. Null means the next call first
        /// requests a new token.
        /// </summary>
        private PlayAccessToken _accessToken;
        private readonly LantavanPlayClientOptions _options;
        private readonly RestClient _client;

        public LantavanPlayClientBase(IOptions<LantavanPlayClientOptions> clientOptions)
        {
            // Options are read once here, so later option changes do not affect this instance.
            _options = clientOptions.Value;

            var options = new RestClientOptions(_options.ServiceUrl);

            // Only this client accepts any server certificate; without IgnoreSslErrors validation is unchanged.
            if (_options.IgnoreSslErrors)
            {
                options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            }

            if (_options.Timeout.HasValue)
            {
                // RestSharp treats MaxTimeout as milliseconds; with no value set, the library
                // default stays.
                options.MaxTimeout = _options.Timeout.Value;
            }

            _client = new RestClient(options);
        }

        private static void AddCommonRequestHeaders(RestRequest restRequest)
        {
            // Every request sent through the ExecuteRequest overloads gets this header, including
            // the token request.
            restRequest.AddHeader("X-Requested-With", "XMLHttpRequest");
        }
        
        private RestResponse<T> ExecuteRequest<T>(RestRequest restRequest)
        {
            AddCommonRequestHeaders(restRequest);
            return _client.Execute<T>(restRequest);
        }
        
        private async Task<RestResponse<T>> ExecuteRequestAsync<T>(RestRequest restRequest, CancellationToken cancellationToken = default)
        {
            AddCommonRequestHeaders(restRequest);
            return await _client.ExecuteAsync<T>(restRequest, cancellationToken);
        }
        
        private RestResponse ExecuteRequest(RestRequest restRequest)
        {
            AddCommonRequestHeaders(restRequest);
            return _client.Execute(restRequest);
        }
        
        private async Task<RestResponse> ExecuteRequestAsync(RestRequest restRequest, CancellationToken cancellationToken = default)
        {
            AddCommonRequestHeaders(restRequest);
            return await _client.ExecuteAsync(restRequest, cancellationToken);
        }

        private PlayAccessToken GetAccessToken()
        {
            var restRequest = GetAccessTokenRequest();

            // This throws through HandeAccessTokenResponse if the token call fails or returns no
            // data.
            return HandeAccessTokenResponse(ExecuteRequest<PlayAccessToken>(restRequest));
        }

        private async Task<PlayAccessToken> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            var restRequest = GetAccessTokenRequest();

            return HandeAccessTokenResponse(await ExecuteRequestAsync<PlayAccessToken>(restRequest, cancellationToken));
        }

        private HttpBasicAuthenticator GetAccessTokenAuthenticator()
        {
            return new HttpBasicAuthenticator(_options.ClientId, _options.ClientSecret);
        }

        private RestRequest GetAccessTokenRequest()
        {
            // The token request carries basic auth instead of the bearer authenticator, and it is
            // sent directly rather than through the 401 retry path.
            return new RestRequest("/api/token", Method.Post) {Authenticator = GetAccessTokenAuthenticator()};
        }

        private static PlayAccessToken HandeAccessTokenResponse(RestResponse<PlayAccessToken> response)
        {
            if (!response.IsSuccessful)
            {
                // The message joins the status code, description and error message. A transport
                // exception, if any, becomes the inner exception.
                throw new Exception(string.Format("Failed to get access token. {0} {1} {2}", response.StatusCode, response.StatusDescription, response.ErrorMessage), response.ErrorException);
            }

            if (response.Data == null)
            {
                throw new Exception("Failed to get access token. No data returned.");
            }

            return response.Data;
        }
        
        protected T CallApi<T>(RestRequest request) where T : new()
        {
            var result = CallApiNullable<T>(request);

            // A null returned by CallApiNullable becomes an exception, so callers of this method
            // never see null.
            return result ?? throw new Exception("Failed to call API. No data returned.");
        }

        protected void CallApi(RestRequest request)
        {
            // This is a local function so the retry can repeat the token fetch and the
            // authenticator assignment. Because the same request object is reused, the second
            // attempt replaces its authenticator.
            RestResponse CallApiInner()
            {
                _accessToken ??= GetAccessToken();

                request.Authenticator = GetOAuth2Authenticator();

                return ExecuteRequest(request);
            }

            var result = CallApiInner();

            // There is only one retry. A second 401 falls through to
            // ThrowExceptionIfErrorResponse, and clearing the token makes CallApiInner fetch a
            // fresh one.
            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = CallApiInner();
            }

            ThrowExceptionIfErrorResponse(result);
        }
        
        protected T? CallApiNullable<T>(RestRequest request) where T : new()
        {
            RestResponse<T> CallApiInner()
            {
                _accessToken ??= GetAccessToken();

                request.Authenticator = GetOAuth2Authenticator();

                return ExecuteRequest<T>(request);
            }

            var result = CallApiInner();

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = CallApiInner();
            }

            // A successful response whose body did not deserialize returns null here.
            return HandleResponse(result);
        }

        /// <summary>
        /// This returns the raw response so callers can read RawBytes or headers after the status
        /// check.
        /// </summary>
        protected RestResponse CallApiCore(RestRequest request)
        {
            RestResponse CallApiInner()
            {
                _accessToken ??= GetAccessToken();

                request.Authenticator = GetOAuth2Authenticator();

                return ExecuteRequest(request);
            }

            var result = CallApiInner();

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = CallApiInner();
            }

            ThrowExceptionIfErrorResponse(result);

            return result;
        }

        /// <summary>
        /// This follows the same flow as CallApiCore. The token fetch and the send are awaited, and
        /// the cancellation token is passed to both.
        /// </summary>
        protected async Task<RestResponse> CallApiCoreAsync(RestRequest request, CancellationToken cancellationToken)
        {
            async Task<RestResponse> CallApiInner()
            {
                _accessToken ??= await GetAccessTokenAsync(cancellationToken);

                request.Authenticator = GetOAuth2Authenticator();

                return await ExecuteRequestAsync(request, cancellationToken);
            }

            var result = await CallApiInner();

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = await CallApiInner();
            }

            ThrowExceptionIfErrorResponse(result);

            return result;
        }

        protected async Task<T> CallApiAsync<T>(RestRequest request, CancellationToken cancellationToken = default) where T : new()
        {
            var result = await CallApiNullableAsync<T>(request, cancellationToken);

            return result ?? throw new Exception("Failed to call API. No data returned.");
        }

        protected async Task CallApiAsync(RestRequest request, CancellationToken cancellationToken = default)
        {
            async Task<RestResponse> CallApiInner()
            {
                _accessToken ??= await GetAccessTokenAsync(cancellationToken);

                request.Authenticator = GetOAuth2Authenticator();

                return await ExecuteRequestAsync(request, cancellationToken);
            }

            var result = await CallApiInner();

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = await CallApiInner();
            }

            ThrowExceptionIfErrorResponse(result);
        }
        
        /// <summary>
        /// This is the async counterpart of CallApiNullable and returns null when a successful
        /// response has no deserialized data.
        /// </summary>
        protected async Task<T?> CallApiNullableAsync<T>(RestRequest request, CancellationToken cancellationToken = default) where T : new()
        {
            async Task<RestResponse<T>> CallApiInner()
            {
                _accessToken ??= await GetAccessTokenAsync(cancellationToken);

                request.Authenticator = GetOAuth2Authenticator();

                return await ExecuteRequestAsync<T>(request, cancellationToken);
            }

            var result = await CallApiInner();

            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                _accessToken = null;
                result = await CallApiInner();
            }

            return HandleResponse(result);
        }

        private OAuth2AuthorizationRequestHeaderAuthenticator GetOAuth2Authenticator()
        {
            // Each CallApiInner sets the token just before calling this method, so reaching this
            // throw means the token was cleared between the two steps.
            if (_accessToken == null)
            {
                throw new InvalidOperationException("Access token is not set.");
            }
            return new OAuth2AuthorizationRequestHeaderAuthenticator(_accessToken.AccessToken, _accessToken.TokenType);
        }

        private static void ThrowExceptionIfErrorResponse(RestResponse response)
        {
            if (response.IsSuccessful)
            {
                return;
            }

            // Only a JSON error body is parsed as ApiError; other content falls through to the
            // generic message.
            if (response != null && response.ContentType == "application/json" && response.Content != null)
            {
                ApiError apiError = null;
                try
                {
                    apiError = response.Content.Parse<ApiError>();
                }
                catch (Exception)
                {
                    // A parse failure is swallowed so that a malformed error body still produces
                    // the generic exception below.
                    apiError = null;
                }

                // An ApiError with no Message counts as unparsed and also falls through.
                if (apiError?.Message != null)
                {
                    throw new ApiErrorException(apiError.Message, apiError.Code, apiError.DetailedMessage);
                }
            }

            // The message is the response URI followed by the first non-null of ErrorMessage,
            // StatusDescription or the fixed text. The numeric status becomes the code and the raw
            // body the detail.
            var message =
                $"{response.ResponseUri} - " + (response.ErrorMessage ??
                                                response.StatusDescription ?? "Failed to call API.");
            throw new ApiErrorException(message, (int)response.StatusCode, response.Content);
        }

        private static T? HandleResponse<T>(RestResponse<T> response) where T : new()
        {
            // The error check runs first, so Data is only returned for a successful response.
            ThrowExceptionIfErrorResponse(response);

            return response.Data;
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// This lets code in the same assembly seed the cached token, so the next call skips the
        /// token request.
        /// </summary>
        internal void SetAccessToken(PlayAccessToken accessToken)
        {
            _accessToken = accessToken;
        }
    }
}
