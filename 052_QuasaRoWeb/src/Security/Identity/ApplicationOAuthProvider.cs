/*
 * Validates OAuth redirect URIs for the public client id given to the constructor, and leaves
 * requests from every other client id unvalidated.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;

namespace QuasaRo.Web.Security.Identity
{
  public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider
  {
    private readonly string _publicClientId;

    public ApplicationOAuthProvider(string publicClientId)
    {
      if (publicClientId == null)
      {
        throw new ArgumentNullException(nameof(publicClientId));
      }

      _publicClientId = publicClientId;
    }

    public override Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
    {
      if (context.ClientId == _publicClientId)
      {
        // Only the root of the requesting host is accepted; for a request to /token on some host,
        // the expected value is that host's root URI with a trailing slash.
        var expectedRootUri = new Uri(context.Request.Uri, "/");

        if (expectedRootUri.AbsoluteUri == context.RedirectUri)
        {
          context.Validated();
        }
        else if (context.ClientId == "web")
        {
          // When the public client id is "web", a redirect that does not match is replaced by the
          // host root instead of being left unvalidated.
          var webRootUri = new Uri(context.Request.Uri, "/");
          context.Validated(webRootUri.AbsoluteUri);
        }
      }

      return Task.FromResult<object>(null);
    }

  }
}
