/*
 * Serves the browser-facing step of an OAuth-style authorization for three response types: token,
 * code and activate_pin. The GET Authorize action checks client_id, the client registration and
 * response_type, and resolves the redirect URI. It then redirects at once if the signed-in user
 * already granted this client access, or otherwise renders a consent view. The POST action sends
 * an allow/deny form submission to PerformAuthorizeRedirect, and otherwise re-checks the posted
 * model, taking the client id from a pin when one is posted. PerformAuthorizeRedirect builds the
 * response parameters for the response type, then either redirects or renders an offline view when
 * no redirect URI can be resolved.
 */
using QuasaRo.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Client;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Rest;
using QuasaRo.Client.Web;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Security;
using QuasaRo.Common.Security.OAuth;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Serialization;
using QuasaRo.UI.Mvc.Security;
using ClientFactory = QuasaRo.Core.Common.Client.ClientFactory;
using OAuthAuthorizationToken = QuasaRo.Core.Common.Data.OAuthAuthorizationToken;

namespace QuasaRo.UI.Mvc.Controllers
{
	[HandleError, Filters.MvcAuthorize]
	public class OAuthController : ControllerBase
	{
		/// <summary>
		/// Created on first access, so requests rejected before touching OAuthService never open
		/// this channel; it is then reused for the rest of the controller's life.
		/// </summary>
		private readonly Lazy<IOAuthService> _oAuthServiceLazy;

		private IOAuthService OAuthService { get { return _oAuthServiceLazy.Value; } }

		/// <summary>
		/// Matched case-sensitively, so "Token" is rejected; a missing response_type is null and
		/// also fails the check.
		/// </summary>
		private readonly string[] _allowedResponseTypes = new[] { "token", "code", "activate_pin" };

		public OAuthController()
		{
			_oAuthServiceLazy = new Lazy<IOAuthService>(() => { return SdkClient.CreateChannel<IOAuthService>(); });
		}

		[HttpGet]
		public ActionResult Authorize()
		{
			var clientId = Request.QueryString["client_id"];
			if (String.IsNullOrWhiteSpace(clientId))
			{
				throw new OAuthInvalidRequestException("client_id is missing");
			}

			var client = LookupClientApplicationRegistration(clientId);
			if (client == null)
			{
				throw new OAuthInvalidClientException("The supplied client is not registered with QuasaRo");
			}

			var responseType = Request.QueryString["response_type"];
			if (!_allowedResponseTypes.Contains(responseType))
			{
				throw new OAuthUnsupportedResponseTypeException("Authorize only support response_type=token, response_type=code or response_type=activate_pin");
			}

			var scope = Request.QueryString["scope"];
			var state = Request.QueryString["state"];
			var pinCode = Request.QueryString["pin"];
			var model = new OAuth2AuthorizeModel
			{
				Client = client,
				ClientId = clientId,
				ResponseType = responseType,
				Scope = scope,
				State = state,
				PinCode = pinCode
			};
			var requestRedirectUrl = Request.QueryString["redirect_uri"];
			// May throw here, before any consent view, if the registered or requested redirect URI
			// fails the checks in CalculateRedirectUri.
			model.RedirectUrl = CalculateRedirectUri(client, requestRedirectUrl);
			// Throws rather than returning false when the user has neither a name identifier nor a
			// username.
			if (HasUserAllowedAccess(clientId))
			{
				return PerformAuthorizeRedirect(model, true);
			}
			return View(model);
		}

		[HttpPost, ValidateAntiForgeryToken]
		public ActionResult Authorize(OAuth2AuthorizeModel model)
		{
			// The presence of either button key decides the branch; access counts as allowed only
			// when "allow" has a non-blank value. The posted model goes straight on, and
			// PerformAuthorizeRedirect reloads the client and recomputes the redirect URI from the
			// posted values.
			if (Request.Form.AllKeys.Contains("allow") || Request.Form.AllKeys.Contains("deny"))
			{
				var hasUserAllowedAccess = !string.IsNullOrWhiteSpace(Request.Form["allow"]);

				return PerformAuthorizeRedirect(model, hasUserAllowedAccess);
			}

			// A posted pin replaces the client id; an unknown pin yields null, which the next
			// check turns into an invalid-request error.
			if (model.PinCode != null)
				model.ClientId = OAuthService.GetClientIdByPin(model.PinCode);

			if (String.IsNullOrWhiteSpace(model.ClientId))
			{
				throw new OAuthInvalidRequestException("client_id is missing");
			}

			model.Client = LookupClientApplicationRegistration(model.ClientId);

			if (model.Client == null)
			{
				throw new OAuthInvalidClientException("The supplied client is not registered with QuasaRo");
			}

			if (!_allowedResponseTypes.Contains(model.ResponseType))
			{
				throw new OAuthUnsupportedResponseTypeException("Authorize supports the following response types: token, code. ");
			}

			// A missing or unknown pin is an error only for activate_pin; token and code continue
			// without a pin.
			if (String.IsNullOrWhiteSpace(model.PinCode) || !ValidatePinCode(model.PinCode))
			{
				if (model.ResponseType == "activate_pin")
				{
					throw new OAuthInvalidRequestException("Parameter pin_code is not valid.");
				}
			}

			if (model.ResponseType == "activate_pin")
			{
				if (HasUserAllowedAccess(model.ClientId))
					return PerformAuthorizeRedirect(model, true);

				// Read from the query string of this POST, not the form, so it is null when the
				// URL carries no redirect_uri.
				model.RedirectUrl = Request.QueryString["redirect_uri"];
				return View(model);
			}

			// Token and code posts without allow/deny re-render the consent view with the reloaded
			// client.
			return View(model);
		}


		/// <summary>
		/// Both URIs must be absolute. With only one present, that one is used, and with neither
		/// the result is null. With both, scheme, host and port must match and the requested path
		/// must start with the registered path: registered "/cb" accepts "/cb/done" but rejects
		/// "/other". Query strings are not compared.
		/// </summary>
		internal string CalculateRedirectUri(ClientIdentity client, string requestRedirectUrl)
		{
			Uri registeredRedirectUri = null;
			if (client.RedirectUrl != null && !Uri.TryCreate(client.RedirectUrl, UriKind.Absolute, out registeredRedirectUri))
			{
				throw new OAuthInvalidClientException("The registered redirect uri for the client is not an absolute uri.");
			}

			Uri requestRedirectUri = null;
			if (requestRedirectUrl != null)
			{
				if (!Uri.TryCreate(requestRedirectUrl, UriKind.Absolute, out requestRedirectUri))
				{
					throw new OAuthInvalidRequestException("The requested redirect_uri is not an absolute uri.");
				}

				// Requires the requested value to be in the parsed canonical form; an
				// authority-only value without a trailing slash fails, because the parsed form
				// appends "/".
				if (!String.Equals(requestRedirectUri.ToString(), requestRedirectUrl))
				{
					throw new OAuthInvalidRequestException(String.Format("The requested redirect_uri is not an absolute uri. Need to supply it as follows: {0}", requestRedirectUri));
				}
			}

			if (registeredRedirectUri == null && requestRedirectUri == null)
			{
				return null;
			}
			if (registeredRedirectUri == null)
			{
				return requestRedirectUri.ToUrl();
			}
			if (requestRedirectUri == null)
			{
				return registeredRedirectUri.ToUrl();
			}
			if (registeredRedirectUri.Scheme != requestRedirectUri.Scheme || registeredRedirectUri.Host != requestRedirectUri.Host || registeredRedirectUri.Port != requestRedirectUri.Port)
			{
				throw new OAuthInvalidRequestException("The supplied request_uri don't match the registered");
			}
			// The path prefix test ignores case under the current culture.
			if (!requestRedirectUri.LocalPath.StartsWith(registeredRedirectUri.LocalPath, StringComparison.CurrentCultureIgnoreCase))
			{
				throw new OAuthInvalidRequestException("The supplied request_uri don't match the registered");
			}
			return requestRedirectUri.ToUrl();
		}

		private ActionResult PerformAuthorizeRedirect(OAuth2AuthorizeModel model, bool userAuthorizedAccess)
		{
			// Text placed between the redirect URI and the parameters: "#" (fragment) for token,
			// "?" for code, and for activate_pin "/Success?" or "/Error?" depending on the user's
			// choice.
			string queryParametersStartSymbol;
			Action<Dictionary<string, string>> appendAuthorizationCodeResponse;
			// No-op by default; only activate_pin disables its pin when access is denied.
			Action reject = () => { };

			//get client as it could have been set through pin
			model.Client = LookupClientApplicationRegistration(model.ClientId);

			switch (model.ResponseType)
			{
			case "token":
				queryParametersStartSymbol = "#";
				appendAuthorizationCodeResponse = dictionary =>
				{
					// the app's own OAuth server issues the token, with the signed-in user's claims as a code of the code flow holds them
					var options = global::QuasaRo.UI.Mvc.Application.OAuthServerOptions;
					var identity = new System.Security.Claims.ClaimsIdentity(ClaimsUtil.GetClaims(AuthenticatedUser.Principal, false), options.AuthenticationType);
					identity.AddClaim(new System.Security.Claims.Claim("http://schemas.quasaro.se/ws/2016/identity/claims/clientId", model.Client.Id));
					// Expiry is now plus AccessTokenExpireTimeSpan, and expires_in below reports
					// that span in whole seconds, truncated: one hour gives "3600", 90.9 seconds
					// gives "90".
					var ticket = new Microsoft.Owin.Security.AuthenticationTicket(identity, new Microsoft.Owin.Security.AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.Add(options.AccessTokenExpireTimeSpan) });
					var token = new Microsoft.Owin.Security.Infrastructure.AuthenticationTokenCreateContext(HttpContext.GetOwinContext(), options.AccessTokenFormat, ticket);
					options.AccessTokenProvider.Create(token);
					// The token string is read back from the create context after the provider's
					// Create call.
					dictionary.Add("access_token", token.Token);
					dictionary.Add("token_type", "bearer");
					dictionary.Add("expires_in", ((long)options.AccessTokenExpireTimeSpan.TotalSeconds).ToString());
				};
				break;
			case "code":
				queryParametersStartSymbol = "?";
				appendAuthorizationCodeResponse = dictionary =>
				{
					// Registers the user's claims with the service and returns the code it issues
					// for this client, redirect URI and pin.
					var code = GetAuthorizationCode(model.Client.Id, model.RedirectUrl, model.PinCode);
					dictionary.Add("code", code);
				};
				break;
			case "activate_pin":
				var responseUrl = userAuthorizedAccess ? "/Success?" : "/Error?";
				queryParametersStartSymbol = responseUrl;
				appendAuthorizationCodeResponse = dictionary =>
				{
					// The returned code is discarded; only the pin goes back to the caller, while
					// the registered token keeps the pin and the user's claims.
					GetAuthorizationCode(model.Client.Id, model.RedirectUrl, model.PinCode);

					dictionary.Add("pin", model.PinCode);
				};
				reject = () => { OAuthService.DisablePinCode(model.PinCode); };
				break;
			default:
				// Unknown response types throw before any parameters are built or the pin is
				// touched.
				throw new OAuthInvalidGrantException("The requested grant/response type is not supported");
			}

			var parameters = new Dictionary<string, string>();

			if (userAuthorizedAccess)
			{
				appendAuthorizationCodeResponse(parameters);
			}
			else
			{
				// Disables the pin for activate_pin, then reports the standard access-denied
				// error.
				reject();
				parameters.Add("error", OAuthErrorCodes.AccessDenied);
			}

			// State is echoed back only when it is not blank.
			if (!String.IsNullOrWhiteSpace(model.State))
			{
				parameters.Add("state", model.State);
			}

			// Recomputed with the model's redirect URL as the requested one. When the result is
			// null, no redirect target exists, and the parameters are shown in the
			// OfflineAuthorize view instead.
			var redirectUri = CalculateRedirectUri(model.Client, model.RedirectUrl);
			if (redirectUri == null)
			{
				var offlineModel = new OfflineOAuth2AuthorizeModel(model)
				{
					Parameters = parameters
				};
				return View("OfflineAuthorize", offlineModel);
			}
			else
			{
				return Redirect(redirectUri + queryParametersStartSymbol + parameters.ToQuery());
			}
		}

		/// <summary>
		/// True only when the service maps the pin to some client id; this costs a second lookup in
		/// the POST action.
		/// </summary>
		private bool ValidatePinCode(string pin)
		{
			return OAuthService.GetClientIdByPin(pin) != null;
		}

		/// <summary>
		/// Copies the principal's claims as type/value pairs and adds a client-id claim, so the
		/// code carries the same identity as a token from the token flow.
		/// </summary>
		private string GetAuthorizationCode(string clientId, string redirectUri, string pinCode)
		{
			var token = new OAuthAuthorizationToken
			{
				ClientId = clientId,
				RedirectUri = redirectUri,
				PinCode = pinCode,
				Claims = ClaimsUtil.GetClaims(AuthenticatedUser.Principal, false).Select(c => new ClaimInfo { Type = c.Type, Value = c.Value }).ToList()
			};

			token.Claims.Add(new ClaimInfo("http://schemas.quasaro.se/ws/2016/identity/claims/clientId", clientId));

			return OAuthService.RegisterAuthorizationToken(token);
		}

		/// <summary>
		/// The name identifier takes precedence over the username when both are set; with neither
		/// set, the whole user object is logged as JSON before throwing.
		/// </summary>
		private bool HasUserAllowedAccess(string clientId)
		{
			var usr = AuthenticatedUser;
			if (usr.NameIdentifier != null || usr.Username != null)
				return OAuthService.HasUserAllowedClientAccess(usr.NameIdentifier ?? usr.Username, clientId);

			var userJson = JsonConverter.Default.Serialize(usr);
			Log.Error("Username is null on current user " + userJson);
			throw new QuasaRoException("Cannot verify if user has allowed access since username is not set");
		}

		private ClientIdentity LookupClientApplicationRegistration(string clientId)
		{
			// Opens a new channel for each lookup instead of reusing the lazily created OAuth
			// channel.
			return SdkClient.CreateChannel<IClientIdentityService>().GetClient(clientId);
		}
	}

	public class OfflineOAuth2AuthorizeModel : OAuth2AuthorizeModel
	{
		/// <summary>
		/// Response parameters (code, token, pin or error, plus state) for display when there is no
		/// redirect URI.
		/// </summary>
		public Dictionary<string, string> Parameters { get; set; }

		public OfflineOAuth2AuthorizeModel(OAuth2AuthorizeModel model)
			: base(model)
		{
		}
	}

	public class OAuth2AuthorizeModel
	{
		public string ResponseType { get; set; }
		public string RedirectUrl { get; set; }
		public string Scope { get; set; }
		public string State { get; set; }
		public string PinCode { get; set; }
		public string ClientId { get; set; }
		public ClientIdentity Client { get; set; }
		public OAuth2AuthorizeModel()
		{
		}

		/// <summary>
		/// Copies every property; Client is assigned by reference, so both models share one
		/// ClientIdentity.
		/// </summary>
		public OAuth2AuthorizeModel(OAuth2AuthorizeModel model)
		{
			ResponseType = model.ResponseType;
			RedirectUrl = model.RedirectUrl;
			Scope = model.Scope;
			State = model.State;
			PinCode = model.PinCode;
			ClientId = model.ClientId;
			Client = model.Client;
		}

		/// <summary>
		/// False when no redirect URL is set; true when the URL fails to parse as absolute or its
		/// scheme is anything but https, compared case-insensitively.
		/// </summary>
		public bool InsecureConnection
		{
			get
			{
				if (RedirectUrl == null)
				{
					return false;
				}
				Uri uri;
				var uriIsValid = Uri.TryCreate(RedirectUrl, UriKind.Absolute, out uri);
				return !uriIsValid || !String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.InvariantCultureIgnoreCase);
			}
		}
	}
}
