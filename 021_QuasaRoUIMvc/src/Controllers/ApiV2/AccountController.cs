/*
 * Web API endpoints for the signed-in account. They read the current user's claims, identities,
 * email, password status and external logins, and they set or change the password, change the
 * email or unlink an external login. Reads come from the ambient claims identity and
 * IvSecurity.CurrentUser. Each write first obtains the ILocalSecurityManager from
 * SecurityManagerFactory, so under any other security manager it fails with NotSupportedException.
 * ThrowIfNotSucceeded turns a failed identity result into a QuasaRoException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Services;
using QuasaRo.Common.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using QuasaRo.Web.Security.Identity;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Security.Claims;
using System.Web;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
	[ApiAuthorize]
	[QuasaRoApiServiceRoute("account", "{action}")]
	[ValidateApiAntiForgeryToken]
	public class AccountController : ApiControllerBase
	{
		/// <summary>
		/// Hides the base member and resolves the manager from the OWIN context on every access
		/// instead of caching it; here it is used only for the claim edits in RemoveLoginAsync.
		/// </summary>
		public new ApplicationUserManager UserManager => HttpContext.Current.GetOwinContext().GetUserManager<ApplicationUserManager>();

		[HttpGet]
		[QuasaRoApiServiceRoute("account", "user")]
		public async Task<HttpResponseMessage> GetCurrentUser()
		{
			var identity = this.User.Identity as System.Security.Claims.ClaimsIdentity;

			// Claims stays null, not an empty list, when the principal's identity is not a
			// ClaimsIdentity.
			IList<ClaimInfo> claims = null;
			if (identity != null)
			{
				claims = identity.Claims.Select(c => new ClaimInfo {Type = c.Type, Value = c.Value}).ToList();
			}

			var userModel = new CurrentUserInfo { Claims = claims };
			// Identities is left null when there is no current QuasaRo user.
			if (IvSecurity.CurrentUser != null)
				userModel.Identities = IvSecurity.CurrentUser.Identities;

			// Add "local" identity if using local security manager
			if (SecurityManagerFactory.Instance.SecurityManager is ILocalSecurityManager localSecurityManager)
			{
				var userManager = localSecurityManager.GetUserManager(HttpContext.Current.GetOwinContext());

				ILocalUser user = null;
				// A failure in the id lookup is only logged, so the username lookup below still
				// gets a chance.
				try
				{
					var uId = User.Identity.GetUserId();
					if (uId != null)
					{
						user = await userManager.GetUserByIdAsync(uId);
					}
				}
				catch (Exception ex)
				{
					Log.Warn("Failed to lookup user id from User.Identity", ex);
				}
				// Runs when the id was missing, matched no user, or the lookup threw.
				if (user == null)
				{
					var un = User.Identity.GetUserName();
					if (un != null)
					{
						user = await userManager.GetUserByUsernameAsync(un, false);
					}
				}

				// If no local user is found, Email, HasPassword and Logins keep their defaults of
				// null, false and null.
				if (user != null)
				{
					userModel.Email = user.Email;
					userModel.HasPassword = user.HasPassword();
					// Logins is null, not empty, when the user has no external logins (see
					// GetUserLoginInfo).
					userModel.Logins = await userManager.GetUserLoginInfo(user.Id);
				}
			}

			return Request.CreateJsonCamelCaseResponse(userModel);
		}

		private IAuthenticationManager AuthenticationManager => HttpContext.Current.GetOwinContext().Authentication;

		[HttpDelete]
		[QuasaRoApiServiceRoute("account", "user/login/{loginProvider}")]
		public async Task<HttpResponseMessage> RemoveLoginAsync(string loginProvider, [FromBody] string providerKey)
		{
			// Only the body key is checked; loginProvider comes from the route.
			Request.ValidateBodyParameterNotNull(providerKey);
			var userId = User.Identity.GetUserId();

			var localSecurityManager = GetLocalSecurityManager();
			// The login is unlinked first, and a failure throws here before any claim is touched.
			var result = await localSecurityManager.GetUserManager(HttpContext.Current.GetOwinContext()).RemoveLoginAsync(userId, new UserLoginInfo(loginProvider, providerKey));
			ThrowIfNotSucceeded(result, $"Failed to remove login info for {loginProvider}");

			// Remove claims asociated with login provider
			var claims = await UserManager.GetClaimsAsync(userId);
			// Claims whose type starts with this provider's base type are removed. A failed
			// removal is only logged and the loop goes on.
			var typeBase = IdentitySecurityManager.GetLoginProviderClaimBaseType(loginProvider);
			foreach (var claim in claims.Where(c => c.Type.StartsWith(typeBase)))
			{
				var removeClaimResult = await UserManager.RemoveClaimAsync(userId, claim);
				if (!removeClaimResult.Succeeded)
					Log.Warn($"Failed to remove claim {claim.Type} from user {userId}", (Exception)null);
			}

			// This runs after the claim removals, so the new sign-in is built from the updated
			// user.
			await localSecurityManager.ReSignInCurrentUserAsync(new HttpContextWrapper(HttpContext.Current));

			// Success returns 204 with no body.
			return Request.CreateResponse(System.Net.HttpStatusCode.NoContent);
		}

		[HttpPost]
		[QuasaRoApiServiceRoute("account", "setPassword")]
		public async Task<HttpResponseMessage> SetPasswordAsync([FromBody] ChangePasswordRequest model)
		{
			Request.ValidateBodyParameterNotNull(model);

			// Uses the user id from the identity, while ChangePassword and UpdateEmail use the
			// NameIdentifier of the current QuasaRo user.
			var signInResult = await GetLocalSecurityManager().GetUserManager(new HttpContextWrapper(HttpContext.Current)).SetPasswordAsync(User.Identity.GetUserId(), model.NewPassword);

			ThrowIfNotSucceeded(signInResult, "Failed to set password.");

			return Request.CreateSuccessResponse();
		}

		[HttpPost]
		[QuasaRoApiServiceRoute("account", "changePassword")]
		public async Task<HttpResponseMessage> ChangePassword([FromBody] ChangePasswordRequest userModel)
		{
			Request.ValidateBodyParameterNotNull(userModel);

			// Both passwords go to the user manager, and any failed result becomes a
			// QuasaRoException that lists its errors.
			var result = await GetLocalSecurityManager().GetUserManager(new HttpContextWrapper(HttpContext.Current)).ChangePasswordAsync(IvSecurity.CurrentUser.NameIdentifier, userModel.CurrentPassword, userModel.NewPassword);
			ThrowIfNotSucceeded(result, "Failed to change password.");

			return Request.CreateSuccessResponse();
		}


		[HttpPost]
		[QuasaRoApiServiceRoute("account", "email")]
		public async Task<HttpResponseMessage> UpdateEmail([FromBody] CurrentUserInfo userModel)
		{
			Request.ValidateBodyParameterNotNull(userModel);

			var localSecurityManager = GetLocalSecurityManager();
			var userManager = localSecurityManager.GetUserManager(new HttpContextWrapper(HttpContext.Current));
			// The user is found by the QuasaRo NameIdentifier, and the email is then changed by
			// that user's own Id.
			var user = await userManager.GetUserByIdAsync(IvSecurity.CurrentUser.NameIdentifier);

			var result = await userManager.ChangeEmailAsync(user.Id, userModel.Email);

			ThrowIfNotSucceeded(result, "Failed to update email");

			return Request.CreateSuccessResponse();
		}

		[HttpGet]
		[QuasaRoApiServiceRoute("account", "existingLoginProviders")]
		public IList<AuthenticationDescription> GetExistingLoginProviders()
		{
			// Only Caption and AuthenticationType are copied from each configured external
			// authentication type.
			return AuthenticationManager.GetExternalAuthenticationTypes().Select(a => new AuthenticationDescription { Caption = a.Caption, AuthenticationType = a.AuthenticationType }).ToList();
		}

		/// <summary>
		/// Returns quietly on success. Otherwise it appends a space and the errors joined by Csv()
		/// to the message, or leaves the message as it is when Errors is null or empty, and then
		/// throws.
		/// </summary>
		private static void ThrowIfNotSucceeded(LocalIdentityResult result, string message)
		{
			if (result.Succeeded)
				return;

			var list = result.Errors?.ToList();
			if (list?.Count > 0)
				message += " " + list.Csv();

			throw new QuasaRoException(message);
		}

		/// <summary>
		/// When the active manager is not an ILocalSecurityManager, this throws, and the message
		/// names the manager's assembly-unqualified type.
		/// </summary>
		private static ILocalSecurityManager GetLocalSecurityManager()
		{
			var localSecurityManager = SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager;
			if (localSecurityManager == null)
			{
				var securityManagerTypeName = SecurityManagerFactory.Instance.SecurityManager.GetType().AssemblyUnqualifiedName();
				throw new NotSupportedException($"Action is not supported for security manager of type {securityManagerTypeName}");
			}
			return localSecurityManager;
		}

	}

	/// <summary>
	/// SetPasswordAsync and ChangePassword share this body, but SetPasswordAsync reads only
	/// NewPassword.
	/// </summary>
	public class ChangePasswordRequest
	{
		[JsonProperty("currentPassword")]
		public string CurrentPassword { get; set; }
		[JsonProperty("newPassword")]
		public string NewPassword { get; set; }
	}

	/// <summary>
	/// GetCurrentUser returns this, and UpdateEmail takes it as its body but reads only Email.
	/// Identities has no JsonProperty, so the camel-case strategy names it in JSON.
	/// </summary>
	[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
	public class CurrentUserInfo
	{

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("hasPassword")]
		public bool HasPassword { get; set; }

		[JsonProperty("logins")]
		public IList<LoginInfo> Logins { get; set; }

		[JsonProperty("claims")]
		public IList<ClaimInfo> Claims { get; set; }

		public IList<string> Identities { get; set; }
	}

	public class ClaimInfo
	{
		[JsonProperty("type")]
		public string Type { get; set; }
		[JsonProperty("value")]
		public string Value { get; set; }
	}

	public class AuthenticationDescription
	{
		[JsonProperty("caption")]
		public string Caption { get; set; }
		[JsonProperty("authenticationType")]
		public string AuthenticationType { get; set; }
	}

	public static class LocalUserManagerExtensions
	{
		/// <summary>
		/// Maps each identity login to a LoginInfo. It returns null instead of an empty list when
		/// the store returns null or no logins.
		/// </summary>
		public static async Task<IList<LoginInfo>> GetUserLoginInfo(this ILocalUserManager userManager, string userId)
		{
			var identityLogins = await userManager.GetLoginsAsync(userId);
			if (identityLogins != null && identityLogins.Count > 0)
			{
				return identityLogins.Select(i => new LoginInfo { LoginProvider = i.LoginProvider, ProviderKey = i.ProviderKey }).ToList();
			}

			return null;
		}
	}
}
