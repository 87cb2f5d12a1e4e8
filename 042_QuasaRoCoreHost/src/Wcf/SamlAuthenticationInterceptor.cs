/*
 * Authenticates incoming HTTP requests to a WCF REST host from a SAML token carried in the
 * "IVAuthorization" header or, failing that, the standard Authorization header. The token is
 * either sent inline as XML or looked up through a short session token in a ticket repository.
 * POSTs whose path ends in /registerTicket or /unregisterTicket are answered directly, by storing
 * a posted ticket and returning its session token or by removing a session token. For every other
 * request a found token is parsed, validated with the configured handler collection and attached
 * as a ServiceSecurityContext whose nested authorization policy exposes the principal and its role
 * claims. Requests with no usable token pass through untouched, and failures are answered at once
 * with an error status.
 */
using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Web;
using Microsoft.ServiceModel.Web;
using System;
using System.Collections.Generic;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Xml;
using QuasaRo.Common;
using QuasaRo.Common.Lib.Log4Net;
using QuasaRo.Common.Lib.Wcf;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using log4net;
using Microsoft.IdentityModel.Tokens;
using QuasaRo.Core.DataAccess;
using StructureMap;

namespace QuasaRo.Core.Host.Wcf
{
	public class SamlAuthenticationInterceptor : RequestInterceptor
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(SamlAuthenticationInterceptor));

		/// <summary>
		/// Both prefixes include a trailing space and are matched case-insensitively by the parse
		/// helpers below.
		/// </summary>
		private const string AuthTokenMarker = "IVAuthToken ";
		private const string AuthTicketMarker = "IVAuthTicket ";

		/// <summary>
		/// Taken from the federated service configuration; the same collection both reads token XML
		/// and validates it.
		/// </summary>
		private readonly SecurityTokenHandlerCollection _handlers;
		private readonly ITicketRepository _ticketRepository;

		public SamlAuthenticationInterceptor()
			: base(false)
		{
			_handlers = FederatedAuthentication.ServiceConfiguration.SecurityTokenHandlers;
			_ticketRepository = ObjectFactory.GetInstance<ITicketRepository>();
		}

		public override void ProcessRequest(ref RequestContext requestContext)
		{
			try
			{
				// Both ticket endpoints are matched before any credential check, so they are
				// reached without a token.
				if (IsPostAndMatchesEndOfUrl(requestContext.RequestMessage, "/registerTicket"))
				{
					RegisterTicket(ref requestContext);
					return;
				}

				if (IsPostAndMatchesEndOfUrl(requestContext.RequestMessage, "/unregisterTicket"))
				{
					UnregisterTicket(ref requestContext);
					return;
				}
				
				// Returns null when no header or no recognisable token exists; the request then
				// continues unauthenticated.
				var securityToken = ExtractCredentials(requestContext.RequestMessage);
				if (securityToken != null)
				{
					Log.Debug("Token found");
					try
					{
						var identity = ValidateToken(securityToken);
						// The dump includes every claim value, so it is only built when debug
						// logging is on.
						if (Log.IsDebugEnabled)
						{
							var str = new StringBuilder();
							str.AppendLine("#Claims:" + identity.Count + ";");
							foreach (var ci in identity)
							{
								str.AppendLine(ci.Name + ";" + ci.Claims.Count);
								foreach (var claim in ci.Claims)
								{
									str.AppendLine("\t" + claim.ClaimType + ";" + claim.Subject + ";" + claim.Value + ";" + claim.OriginalIssuer + ";" + claim.Issuer + ";" + claim.ValueType);
								}
							}
							Log.Debug(str.ToString());
						}
						var principal = new ClaimsPrincipal(identity);
						Log.Debug("Pincipal " + principal.Identity.Name);

						InitializeSecurityContext(requestContext.RequestMessage, principal);

						Log.Debug("SecurityContext initialized");
					}
					catch (Microsoft.IdentityModel.Tokens.SecurityTokenExpiredException exception)
					{
						DenyAccess(ref requestContext, statusDescription: exception.Message);
					}
					catch (Microsoft.IdentityModel.Tokens.AudienceUriValidationFailedException exception)
					{
						DenyAccess(ref requestContext, statusDescription: exception.Message);
					}
					catch (Exception e)
					{
						Log.Error("Exception validating token. " + e.Message, e);
						DenyAccess(ref requestContext, HttpStatusCode.InternalServerError);
					}
				}
				else
				{
					Log.Debug("Token not found");
				}
			}
			catch (AuthenticationTicketForSessionTokenNotFoundException e)
			{
				DenyAccess(ref requestContext, statusDescription: e.Message);
			}
			catch (Microsoft.IdentityModel.Tokens.EncryptedTokenDecryptionFailedException exception)
			{
				DenyAccess(ref requestContext, statusDescription: exception.Message);
			}
			catch (Exception ex)
			{
				Log.Error("Exception processing request. " + ex.Message, ex);
				DenyAccess(ref requestContext, HttpStatusCode.InternalServerError);
			}
		}

		/// <summary>
		/// Reads the first body node as base64, decodes it as UTF-8, stores it as a ticket and
		/// replies with the new session token as plain text.
		/// </summary>
		private void RegisterTicket(ref RequestContext requestContext)
		{
			byte[] data;
			var body = requestContext.RequestMessage.GetReaderAtBodyContents();
			try
			{
				if (body.Read())
					data = body.ReadContentAsBase64();
				else
					throw new QuasaRoException("Cannot read content: ReadState:" + body.ReadState);
			}
			finally
			{
				// Closed in finally so the reader is released even when the body cannot be read.
				body.Close();
			}
			if (data == null) throw new QuasaRoException("No content found");
			var secret = Encoding.UTF8.GetString(data);
			var sessionToken = _ticketRepository.RegisterAuthenticationTicket(secret);
			SendResponse(ref requestContext, sessionToken);
		}

		private void UnregisterTicket(ref RequestContext requestContext)
		{
			var prop = (HttpRequestMessageProperty)requestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name];
			// The custom header wins over Authorization; a header that parses to nothing still
			// gets an empty 200 reply.
			var sessionToken = ParseSessionToken(prop.Headers["IVAuthorization"] ?? prop.Headers[HttpRequestHeader.Authorization]);
			if (!string.IsNullOrEmpty(sessionToken)) _ticketRepository.UnregisterSessionToken(sessionToken);
			SendResponse(ref requestContext, null);
		}

		/// <summary>
		/// Returns the session token or null: "IVAuthToken abc" gives "abc", "IVAuthTicket
		/// &lt;x&gt;" gives null because it has a space, a 20-character string without spaces is
		/// returned as is, and anything else is null.
		/// </summary>
		internal static string ParseSessionToken(string s)
		{
			if (string.IsNullOrEmpty(s)) return null;
			if (s.StartsWith(AuthTokenMarker, StringComparison.CurrentCultureIgnoreCase))  return s.Substring(AuthTokenMarker.Length);
			if (s.Contains(" ")) return null; //space means that it's not a session token but something else
			if (s.StartsWith(AuthTicketMarker, StringComparison.CurrentCultureIgnoreCase)) return null;
			if (s.Length == 20) return s;
			return null;
		}

		/// <summary>
		/// Returns inline token XML or null: "IVAuthTicket &lt;Assertion…&gt;" gives the text after
		/// the prefix, a value starting with "&lt;" is returned whole, and "IVAuthToken …" gives
		/// null.
		/// </summary>
		internal static string ParseSessionTicket(string s)
		{
			if (string.IsNullOrEmpty(s)) return null;
			if (s.StartsWith(AuthTokenMarker, StringComparison.CurrentCultureIgnoreCase)) return null;
			if (s.StartsWith(AuthTicketMarker, StringComparison.CurrentCultureIgnoreCase)) return s.Substring(AuthTicketMarker.Length);
			if (s.StartsWith("<", StringComparison.CurrentCultureIgnoreCase)) return s;
			return null;
		}

		/// <summary>
		/// Expects the HTTP request property to be present; the path check ignores case, so
		/// "/svc/RegisterTicket" matches "/registerTicket".
		/// </summary>
		private static bool IsPostAndMatchesEndOfUrl(Message requestMessage, string endOfUrl)
		{
			var prop = (HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name];
			var uri = requestMessage.Headers.To;
			var isPost = prop.Method == "POST";
			return isPost && uri.LocalPath.EndsWith(endOfUrl, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// A session token is resolved through the repository; otherwise the header itself is read
		/// as an inline ticket. The resulting XML is turned into a SecurityToken.
		/// </summary>
		private SecurityToken ExtractCredentials(Message requestMessage)
		{
			var prop = (HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name];
			var authHeaderVault = prop.Headers["IVAuthorization"];
			var authHeaderStd = prop.Headers[HttpRequestHeader.Authorization];
			var authHeader = authHeaderVault ?? authHeaderStd;

			if (authHeader == null)
			{
				Log.Debug("AuthHeader not found.");
				return null;
			}

			if (Log.IsDebugEnabled)
			{
				Log.Debug("IVAuthorization: " + (authHeaderVault == null ? "<null>" : "<present>"));
				Log.Debug(HttpRequestHeader.Authorization + ": " + (authHeaderStd == null ? "<null>" : "<present>"));
			}

			var sessionToken = ParseSessionToken(authHeader);

			string encryptedToken;
			if (sessionToken != null)
			{
				Log.Debug("SessionToken found");
				var queuePollInterval = CoreConfigurationSection.Instance.LoadBalancingQueuePollInterval;
				// Each miss is followed by a sleep, so five misses mean five lookups and five poll
				// intervals before the session token is rejected.
				var retries = 5;
				do
				{
					encryptedToken = _ticketRepository.GetRegisteredAuthenticationTicket(sessionToken);
					if (encryptedToken != null) break;
					Thread.Sleep(queuePollInterval);
				} while (--retries > 0);
				if (encryptedToken == null)
				{
					throw new AuthenticationTicketForSessionTokenNotFoundException("SessionToken '" + sessionToken + "' is invalid");
				}
			}
			else
			{
				encryptedToken = ParseSessionTicket(authHeader);
				// Only the first 100 characters are logged, via Truncate.
				if (Log.IsDebugEnabled && encryptedToken != null) Log.Debug("EncryptedToken found in auth header: " + Truncate(encryptedToken));
			}

			if (encryptedToken == null)
			{
				Log.Debug("No encryptionToken found for authHeader");
				return null;
			}

			return ParseToken(encryptedToken);
		}

		/// <summary>
		/// Caps a string for logging: with the default 100 a 250-character token logs its first 100
		/// characters, a shorter one logs whole, and null logs "&lt;null&gt;".
		/// </summary>
		private static string Truncate(string s, int maxLength = 100)
		{
			if (maxLength <= 0) throw new ArgumentException("Cannot specify a maxLength less or equal to zero", "maxLength");
			if (s == null) return "<null>";
			return s.Length > maxLength ? s.Substring(0, maxLength) : s;
		}

		internal SecurityToken ParseToken(string xml)
		{
			if (xml == null)
			{
				throw new ArgumentNullException("xml");
			}

			try
			{
				using (var stringReader = new StringReader(xml))
				using (var reader = new XmlTextReader(stringReader))
				{
					// DTDs are refused and no resolver is set, so the token XML cannot pull in
					// external entities.
					reader.DtdProcessing = DtdProcessing.Prohibit;
					reader.XmlResolver = null;
					return _handlers.ReadToken(reader);
				}
			}
			catch (Exception e)
			{
				// The message does not carry the token XML.
				throw new QuasaRoCoreException("Cannot parse auth xml token", e);
			}
		}

		/// <summary>
		/// Logs at debug level and rethrows unchanged, so ProcessRequest can still tell expiry and
		/// audience failures apart.
		/// </summary>
		internal ClaimsIdentityCollection ValidateToken(SecurityToken securityToken)
		{
			try
			{
				return _handlers.ValidateToken(securityToken);
			}
			catch (Exception e)
			{
				Log.Debug("Token was not valid. " + e.Message, e);
				throw;
			}
		}

		/// <summary>
		/// Replies with an empty body, 401 by default, and adds a wildcard CORS header when the
		/// request sent an Origin.
		/// </summary>
		private static void DenyAccess(ref RequestContext requestContext, HttpStatusCode statusCode = HttpStatusCode.Unauthorized, string statusDescription = null)
		{
			var reply = Message.CreateMessage(MessageVersion.None, null);
			var prop = new HttpResponseMessageProperty();
			var requestPrp = (HttpRequestMessageProperty)requestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name];
			var webOrigin = requestPrp.Headers["Origin"];
			if (!string.IsNullOrEmpty(webOrigin))
			{
				prop.Headers.Add("Access-Control-Allow-Origin", "*");
			}
			prop.StatusCode = statusCode;
			try
			{
				if (statusDescription != null)
				{
					// The status line must be one line, so "Token expired\r\nat …" is cut to
					// "Token expired".
					var lineBreakIndex = statusDescription.IndexOfAny(new[] { '\n', '\r' });
					if (lineBreakIndex > 0)
					{
						statusDescription = statusDescription.Substring(0, lineBreakIndex);
					}
					prop.StatusDescription = statusDescription;
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unable to set status description", ex);
			}
			reply.Properties[HttpResponseMessageProperty.Name] = prop;
			requestContext.Reply(reply);
			// Setting the context to null after replying marks the request as answered.
			requestContext = null;
		}

		/// <summary>
		/// Sends the text as a raw UTF-8 text/plain body with status 200; a null value gives an
		/// empty body.
		/// </summary>
		private static void SendResponse(ref RequestContext requestContext, string data)
		{
			if (data == null) data = string.Empty;
			var dataB = Encoding.UTF8.GetBytes(data);
			var reply = Message.CreateMessage(MessageVersion.None, null,
				new RawBodyWriter(dataB));
			reply.Properties.Add("WebBodyFormatMessageProperty",
				new WebBodyFormatMessageProperty(WebContentFormat.Raw));
			var prop = new HttpResponseMessageProperty();
			prop.StatusCode = HttpStatusCode.OK;
			var requestPrp = (HttpRequestMessageProperty)requestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name];
			var webOrigin = requestPrp.Headers["Origin"];
			if (!string.IsNullOrEmpty(webOrigin))
			{
				prop.Headers.Add("Access-Control-Allow-Origin", "*");
			}
			prop.Headers[HttpResponseHeader.ContentType] = "text/plain";
			reply.Properties.Add(HttpResponseMessageProperty.Name, prop);
			requestContext.Reply(reply);
			requestContext = null;
		}

		/// <summary>
		/// Reuses an existing security property when there is one, otherwise creates one, and in
		/// both cases installs a context built from the single principal policy.
		/// </summary>
		private static void InitializeSecurityContext(Message request, IPrincipal principal)
		{
			var policies = new List<IAuthorizationPolicy> { new PrincipalAuthorizationPolicy(principal) };
			var securityContext = new ServiceSecurityContext(policies.AsReadOnly());
			if (request.Properties.Security != null)
			{
				request.Properties.Security.ServiceSecurityContext = securityContext;
			}
			else
			{
				request.Properties.Security = new SecurityMessageProperty
				{
					ServiceSecurityContext = securityContext
				};
			}
		}

		/// <summary>
		/// Turns the principal into claims during authorization: a name claim plus one
		/// PossessProperty claim per role claim, issued by the System claim set.
		/// </summary>
		private class PrincipalAuthorizationPolicy : IAuthorizationPolicy
		{
			/// <summary>
			/// A new GUID per instance, so each request's policy has its own Id.
			/// </summary>
			private readonly string _id = Guid.NewGuid().ToString();
			private readonly IPrincipal _user;

			public string Id
			{
				get { return _id; }
			}

			public System.IdentityModel.Claims.ClaimSet Issuer
			{
				get { return System.IdentityModel.Claims.ClaimSet.System; }
			}

			public PrincipalAuthorizationPolicy(IPrincipal user)
			{
				_user = user;
			}

			public bool Evaluate(EvaluationContext evaluationContext, ref object state)
			{
				var claims = new List<System.IdentityModel.Claims.Claim> { System.IdentityModel.Claims.Claim.CreateNameClaim(_user.Identity.Name) };

				var claimsPrincipal = _user as IClaimsPrincipal;

				if (claimsPrincipal != null)
				{
					var claimsIdentity = claimsPrincipal.Identity as IClaimsIdentity;

					if (claimsIdentity != null)
					{
						// Only role-type claims are copied; other claims on the identity are not
						// added to the claim set.
						var roleClaims = from c in claimsIdentity.Claims
										 where c.ClaimType == ClaimTypes.Role
										 select c;

						foreach (var claim in roleClaims)
						{
							claims.Add(new System.IdentityModel.Claims.Claim(claim.ClaimType, claim.Value, System.IdentityModel.Claims.Rights.PossessProperty));
						}
					}
				}

				evaluationContext.AddClaimSet(this, new System.IdentityModel.Claims.DefaultClaimSet(claims));

				// Stores the identity and principal under the "Identities" and "Principal" keys of
				// the evaluation context.
				evaluationContext.Properties["Identities"] = new List<IIdentity> { _user.Identity };
				evaluationContext.Properties["Principal"] = _user;

				// Returning true reports that evaluation is complete and needs no further pass.
				return true;
			}
		}
	}
}
