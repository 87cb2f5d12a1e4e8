/*
 * Wraps a RestClient that is built from the options and adds OAuth2 access to the reader service.
 * Before a call, the client fetches a token with a Basic-auth POST to /api/token and caches it in
 * _accessToken. It then sends the request with that token in the Authorization header. If the
 * reply is 401, it drops the token, gets a fresh one and retries exactly once. Failed responses
 * become ApiErrorException, carrying the server's own JSON error when it can be read. The cached
 * token is shared by every call on the same instance.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lantavan.Plus.Processor.QuasaRo.Reader.Common;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Authenticators.OAuth2;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Client;

public abstract class QuasaRoReaderClientBase : IDisposable
{
    /// <summary>
    /// Null means the next call must fetch a token first. It is set by a token fetch or
    /// SetAccessToken, and cleared when a call returns 401.
    /// </summary>
    private ClientAccessToken? _accessToken;
    private readonly QuasaRoReaderClientOptions _options;
    private readonly RestClient _client;

    protected QuasaRoReaderClientBase(IOptions<QuasaRoReaderClientOptions> clientOptions)
    {
        _options = clientOptions.Value;

        var options = new RestClientOptions(_options.ServiceUrl);

        if (_options.IgnoreSslErrors)
        {
            options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        }

        if (_options.Timeout is not null)
        {
            // The value is in milliseconds, so 5000 gives a 5 second timeout. When it is null, the
            // RestClient default stays in place.
            options.Timeout = TimeSpan.FromMilliseconds(_options.Timeout.Value);
        }

        _client = new RestClient(options);
    }

    private static void AddCommonRequestHeaders(RestRequest restRequest)
    {
        // Every request gets this header, the token request included, because all traffic goes
        // through the ExecuteRequest overloads.
        restRequest.AddHeader("X-Requested-With", "XMLHttpRequest");
    }

    private RestResponse<T> ExecuteRequest<T>(RestRequest restRequest)
    {
        AddCommonRequestHeaders(restRequest);

        return _client.Execute<T>(restRequest);
    }

    private async Task<RestResponse<T>> ExecuteRequestAsync<T>(RestRequest restRequest,
        CancellationToken cancellationToken = default)
    {
        AddCommonRequestHeaders(restRequest);

        return await _client.ExecuteAsync<T>(restRequest, cancellationToken);
    }

    private RestResponse ExecuteRequest(RestRequest restRequest)
    {
        AddCommonRequestHeaders(restRequest);

        return _client.Execute(restRequest);
    }

    private async Task<RestResponse> ExecuteRequestAsync(RestRequest restRequest,
        CancellationToken cancellationToken = default)
    {
        AddCommonRequestHeaders(restRequest);

        return await _client.ExecuteAsync(restRequest, cancellationToken);
    }

    private ClientAccessToken GetAccessToken()
    {
        var restRequest = GetAccessTokenRequest();

        // The token request authenticates with Basic credentials from ClientId and ClientSecret,
        // never with the cached OAuth2 token.
        return HandeAccessTokenResponse(ExecuteRequest<ClientAccessToken>(restRequest));
    }

    private async Task<ClientAccessToken> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var restRequest = GetAccessTokenRequest();

        return HandeAccessTokenResponse(await ExecuteRequestAsync<ClientAccessToken>(restRequest, cancellationToken));
    }

    private HttpBasicAuthenticator GetAccessTokenAuthenticator()
    {
        return new HttpBasicAuthenticator(_options.ClientId, _options.ClientSecret);
    }

    private RestRequest GetAccessTokenRequest()
    {
        return new RestRequest("/api/token", Method.Post)
        {
            Authenticator = GetAccessTokenAuthenticator()
        };
    }

    /// <summary>
    /// A failed status or transport error throws with the status, description and error message,
    /// keeping the inner exception. A successful reply with no deserialized body also throws, so
    /// callers never receive a null token.
    /// </summary>
    private static ClientAccessToken HandeAccessTokenResponse(RestResponse<ClientAccessToken> response)
    {
        if (!response.IsSuccessful)
        {
            throw new Exception($"Failed to get access token. {response.StatusCode} {response.StatusDescription} {response.ErrorMessage}", response.ErrorException);
        }

        if (response.Data == null)
        {
            throw new Exception("Failed to get access token. No data returned.");
        }

        return response.Data;
    }

    /// <summary>
    /// Built on CallApiNullable. It adds only the rule that a successful response with null data is
    /// an error.
    /// </summary>
    protected T CallApi<T>(RestRequest request) where T : new()
    {
        var response = CallApiNullable<T>(request);

        if (response is not null)
        {
            return response;
        }

        throw new Exception("Failed to call API. No data returned.");
    }

    /// <summary>
    /// Retry pattern shared by all CallApi variants: the first attempt runs, and on 401 the token
    /// is cleared so the inner function fetches a new one. The request is then sent once more, and
    /// a second 401 reaches ThrowExceptionIfErrorResponse.
    /// </summary>
    protected void CallApi(RestRequest request)
    {
        RestResponse CallApiInner()
        {
            if (_accessToken is null)
            {
                _accessToken = GetAccessToken();
            }

            // The authenticator is rebuilt on every attempt because the token may have been
            // replaced between the first try and the retry.
            request.Authenticator = GetOAuth2Authenticator();

            return ExecuteRequest(request);
        }

        var response = CallApiInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = CallApiInner();
        }

        ThrowExceptionIfErrorResponse(response);
    }

    /// <summary>
    /// Returns Data without a null check. A successful call whose body is empty or cannot be
    /// deserialized yields null instead of throwing.
    /// </summary>
    protected T? CallApiNullable<T>(RestRequest request) where T : new()
    {
        RestResponse<T> CallApiInner()
        {
            if (_accessToken is null)
            {
                _accessToken = GetAccessToken();
            }

            request.Authenticator = GetOAuth2Authenticator();

            return ExecuteRequest<T>(request);
        }

        var response = CallApiInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = CallApiInner();
        }

        return HandleResponse(response);
    }

    /// <summary>
    /// Same flow as CallApi, but it hands back the raw response for callers that need the content
    /// or headers.
    /// </summary>
    protected RestResponse CallApiCore(RestRequest request)
    {
        RestResponse CallApiCoreInner()
        {
            if (_accessToken is null)
            {
                _accessToken = GetAccessToken();
            }

            request.Authenticator = GetOAuth2Authenticator();

            return ExecuteRequest(request);
        }

        var response = CallApiCoreInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = CallApiCoreInner();
        }

        ThrowExceptionIfErrorResponse(response);

        return response;
    }

    protected async Task<RestResponse> CallApiCoreAsync(RestRequest request, CancellationToken cancellationToken)
    {
        async Task<RestResponse> CallApiCoreAsyncInner()
        {
            if (_accessToken is null)
            {
                _accessToken = await GetAccessTokenAsync(cancellationToken);
            }

            request.Authenticator = GetOAuth2Authenticator();

            return await ExecuteRequestAsync(request, cancellationToken);
        }

        var response = await CallApiCoreAsyncInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = await CallApiCoreAsyncInner();
        }

        ThrowExceptionIfErrorResponse(response);

        return response;
    }

    /// <summary>
    /// Throws when the call succeeds but no data was deserialized.
    /// </summary>
    protected async Task<T> CallApiAsync<T>(RestRequest request, CancellationToken cancellationToken = default) where T : new()
    {
        var response = await CallApiNullableAsync<T>(request, cancellationToken);

        return response ?? throw new Exception("Failed to call API. No data returned.");
    }

    /// <summary>
    /// Used by PostChangeAsync. It checks status only and ignores any response body.
    /// </summary>
    protected async Task CallApiAsync(RestRequest request, CancellationToken cancellationToken = default)
    {
        async Task<RestResponse> CallApiAsyncInner()
        {
            if (_accessToken is null)
            {
                _accessToken = await GetAccessTokenAsync(cancellationToken);
            }

            request.Authenticator = GetOAuth2Authenticator();

            return await ExecuteRequestAsync(request, cancellationToken);
        }

        var response = await CallApiAsyncInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = await CallApiAsyncInner();
        }

        ThrowExceptionIfErrorResponse(response);
    }

    protected async Task<T?> CallApiNullableAsync<T>(RestRequest request, CancellationToken cancellationToken = default) where T : new()
    {
        async Task<RestResponse<T>> CallApiAsyncInner()
        {
            if (_accessToken is null)
            {
                _accessToken = await GetAccessTokenAsync(cancellationToken);
            }

            request.Authenticator = GetOAuth2Authenticator();

            return await ExecuteRequestAsync<T>(request, cancellationToken);
        }

        var response = await CallApiAsyncInner();

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _accessToken = null;

            response = await CallApiAsyncInner();
        }

        return HandleResponse(response);
    }

    /// <summary>
    /// The inner functions always fetch a token before this runs, and a token fetch either returns
    /// a value or throws.
    /// </summary>
    private OAuth2AuthorizationRequestHeaderAuthenticator GetOAuth2Authenticator()
    {
        if (_accessToken is null)
        {
            throw new InvalidOperationException("Access token is not set.");
        }

        // TokenType becomes the header scheme, so TokenType "Bearer" with token "abc" sends
        // "Authorization: Bearer abc".
        return new OAuth2AuthorizationRequestHeaderAuthenticator(_accessToken.AccessToken, _accessToken.TokenType);
    }

    private static void ThrowExceptionIfErrorResponse(RestResponse response)
    {
        if (response.IsSuccessful) return;

        // Only an exact "application/json" content type with a body is tried as a structured
        // ApiError.
        if (response is { ContentType: "application/json", Content: not null })
        {
            ApiError? error = null;

            try
            {
                error = JsonUtil.Parse<ApiError>(response.Content);
            }
            catch (Exception)
            {
                // A parse failure is swallowed so the generic error below is thrown instead.
                error = null;
            }
            
            if (error is { Message: not null })
            {
                // The server's message, code and detail are passed through unchanged.
                throw new ApiErrorException(error.Message, error.Code, error.DetailedMessage);    
            }
        }
        
        var message = $"{response.ResponseUri} - ";
        message += response.ErrorMessage ?? response.StatusDescription ?? "Failed to call API.";
        throw new ApiErrorException(message, (int)response.StatusCode, response.Content);
    }

    private static T? HandleResponse<T>(RestResponse<T> response) where T : new()
    {
        // Errors are thrown before Data is read, so a failed response never returns partial data.
        ThrowExceptionIfErrorResponse(response);

        return response.Data;
    }

    public void Dispose()
    {
        // Releases the RestClient. Calls made after this cannot be sent.
        _client.Dispose();
    }

    /// <summary>
    /// Lets code in the same assembly preload a token so that the first call skips the token
    /// request.
    /// </summary>
    internal void SetAccessToken(ClientAccessToken accessToken)
    {
        _accessToken = accessToken;
    }
}
