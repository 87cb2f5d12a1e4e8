// Stand-in for the Microsoft.Rest / Microsoft.Rest.Azure / ADAL pieces the media-services SDK stand-in is used with
// (service credentials, paged lists, OData query, client-credential login). No directory service is called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; }

        internal string ClientSecret { get; }
    }
}

namespace Microsoft.Rest
{
    public abstract class ServiceClientCredentials
    {
    }

    public class TokenCredentials : ServiceClientCredentials
    {
        public TokenCredentials(string token, string tokenType = "Bearer")
        {
            Token = token;
            TokenType = tokenType;
        }

        public string Token { get; }

        public string TokenType { get; }
    }

    public class HttpResponseMessageWrapper
    {
        public HttpResponseMessageWrapper(HttpStatusCode statusCode, string content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; }

        public string Content { get; }
    }

    public class RestException : Exception
    {
        public RestException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.Rest.Azure
{
    public interface IPage<T> : IEnumerable<T>
    {
        string NextPageLink { get; }
    }

    public class Page<T> : IPage<T>
    {
        private readonly IList<T> _items;

        public Page(IList<T> items, string nextPageLink = null)
        {
            _items = items;
            NextPageLink = nextPageLink;
        }

        public string NextPageLink { get; }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.Rest.Azure.OData
{
    public class ODataQuery<T>
    {
        public string Filter { get; set; }

        public string OrderBy { get; set; }

        public int? Top { get; set; }
    }
}

namespace Microsoft.Rest.Azure.Authentication
{
    public class ActiveDirectoryServiceSettings
    {
        public static ActiveDirectoryServiceSettings Azure { get; } = new ActiveDirectoryServiceSettings
        {
            AuthenticationEndpoint = new Uri("https://login.microsoftonline.com/"),
            TokenAudience = new Uri("https://management.core.windows.net/")
        };

        public Uri AuthenticationEndpoint { get; set; }

        public Uri TokenAudience { get; set; }
    }

    public static class ApplicationTokenProvider
    {
        /// <summary>
        /// Stand-in: no directory is reached; a tenant and client id must be given and the returned
        /// credentials name them.
        /// </summary>
        public static Task<ServiceClientCredentials> LoginSilentAsync(string domain, ClientCredential credential, ActiveDirectoryServiceSettings settings)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentException("A tenant is required", nameof(domain));
            }
            if (credential == null || string.IsNullOrWhiteSpace(credential.ClientId))
            {
                throw new ArgumentException("A client id is required", nameof(credential));
            }
            return Task.FromResult<ServiceClientCredentials>(new TokenCredentials(domain + "/" + credential.ClientId));
        }
    }
}
