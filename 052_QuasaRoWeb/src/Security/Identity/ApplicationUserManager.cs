/*
 * Adapts the ASP.NET Identity user manager to the application's ILocalUserManager contract. Create
 * builds one manager over an Entity Framework user store taken from the OWIN context, then sets
 * its validators, lockout rules, two-factor providers, messaging services and, when available, a
 * token provider. Each operation finds the user by id or name, calls the base UserManager, and
 * copies its Succeeded and Errors into the application's own result types. A missing user throws
 * QuasaRoException in most methods, but DeleteUserAsync returns false and ChangeEmailAsync puts
 * the message in its result.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Client;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace QuasaRo.Web.Security.Identity
{
	// Configure the application user manager which is used in this application.
	public class ApplicationUserManager : UserManager<ApplicationUser>, ILocalUserManager
	{
		public ApplicationUserManager(IUserStore<ApplicationUser> store)
			: base(store)
		{
			// The hasher is set in the constructor, so every instance uses it, including those
			// built by Create.
			this.PasswordHasher = new MembershipPasswordHasher("HMACSHA256");
		}

		public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
		{
			// The store shares the ApplicationDbContext already stored in the OWIN context, so it
			// works in the same unit of work as other code using that context.
			ApplicationUserManager manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context.Get<ApplicationDbContext>()));
			// Configure validation logic for usernames
			manager.UserValidator = new UserValidator<ApplicationUser>(manager)
			{
				AllowOnlyAlphanumericUserNames = false,
				RequireUniqueEmail = true
			};

			// Configure validation logic for passwords
			manager.PasswordValidator = new PasswordValidator
			{
				RequiredLength = 6,
				RequireNonLetterOrDigit = true,
				RequireDigit = true,
				RequireLowercase = true,
				RequireUppercase = true,
			};

			// Configure user lockout defaults
			manager.UserLockoutEnabledByDefault = true;
			// With these settings, five failed access attempts lock an account for five minutes.
			manager.DefaultAccountLockoutTimeSpan = TimeSpan.FromMinutes(5);
			manager.MaxFailedAccessAttemptsBeforeLockout = 5;

			// Register two factor authentication providers. This application uses Phone and Emails as a step of receiving a code for verifying the user
			manager.RegisterTwoFactorProvider("Phone Code", new PhoneNumberTokenProvider<ApplicationUser>
			{
				MessageFormat = "Your security code is {0}"
			});
			manager.RegisterTwoFactorProvider("Email Code", new EmailTokenProvider<ApplicationUser>
			{
				Subject = "Security Code",
				BodyFormat = "Your security code is {0}"
			});
			manager.EmailService = new EmailService();
			manager.SmsService = new SmsService();
			// Reset tokens depend on this provider, so SetPasswordAsync works only when the
			// options supply a data protection provider.
			var dataProtectionProvider = options.DataProtectionProvider;
			if (dataProtectionProvider != null)
			{
				manager.UserTokenProvider =
					new DataProtectorTokenProvider<ApplicationUser>(dataProtectionProvider.Create("ASP.NET Identity"));
			}
			return manager;
		}

		/// <summary>
		/// Page is zero-based: page 2 with pageSize 10 skips 20 users and returns users 21 to 30 by
		/// user name. Sorting before Skip gives a stable order, and Entity Framework requires it
		/// for Skip. Logins and claims are eagerly loaded with each user.
		/// </summary>
		public async Task<DataPage<ILocalUser>> GetAllUsersAsync(int page, int pageSize)
		{
			var users = await this.Users.Include(u => u.Logins).Include(u => u.Claims).OrderBy(u => u.UserName)
				.Skip(page * pageSize)
				.Take(pageSize)
				.ToListAsync();

			foreach (var u in users)
			{
				var logins = await GetLoginsAsync(u.Id);
				if (logins != null)
				{
					var ic = logins.Count;
				}
			}
			// Count is the total number of users in the store, not the number on this page.
			return new DataPage<ILocalUser>()
			{
				Count = await this.Users.CountAsync(),
				Items = users.Cast<ILocalUser>().ToList()
			};
		}

		public async Task<ILocalUser> GetUserByIdAsync(string id)
		{
			return await base.FindByIdAsync(id);
		}

		/// <summary>
		/// When isApproved is null, the configured ApproveLocalUserOnRegister value is used. If the
		/// security manager is not an IdentitySecurityManager, the fallback is false, so such users
		/// start unapproved.
		/// </summary>
		public async Task<CreateUserResult> CreateUserAsync(string userName, string password, string email, bool? isApproved)
		{
			bool createAsApproved = false;
			if (SecurityManagerFactory.Instance.SecurityManager is IdentitySecurityManager ism)
			{
				createAsApproved = ism.Configuration.ApproveLocalUserOnRegister;
			}

			CreateUserResult result = new CreateUserResult();
			ApplicationUser u = new ApplicationUser() { UserName = userName, Email = email, CreationDate = DateTime.UtcNow, IsApproved = isApproved ?? createAsApproved };
			var r = await base.CreateAsync(u, password);
			result.Succeeded = r.Succeeded;
			result.Errors = r.Errors;
			if (r.Succeeded)
			{
				// User is set only on success, so callers should check Succeeded before reading
				// it.
				result.User = u;
			}
			return result;
		}

		public async Task<bool> DeleteUserAsync(string userId)
		{
			var user = await this.FindByIdAsync(userId);
			if (user == null)
			{
				return false;
			}
			var r = await this.DeleteAsync(user);
			if (r.Succeeded)
			{
				return true;
			}
			// The error messages are joined into the exception text, so a failed delete throws
			// rather than returning false.
			throw new QuasaRoException("Failed to delete user. " + r.Errors.Csv());
		}

		public async Task<ChangePasswordResult> SetPasswordAsync(string userId, string password)
		{
			// A reset token is generated and used at once, so the password is replaced without the
			// current one.
			var token = await this.GeneratePasswordResetTokenAsync(userId);
			var r = await this.ResetPasswordAsync(userId, token, password);
			return new ChangePasswordResult() { Succeeded = r.Succeeded, Errors = r.Errors };
		}

		async Task<ChangePasswordResult> ILocalUserManager.ChangePasswordAsync(string userId, string currentPassword, string newPassword)
		{
			var r = await base.ChangePasswordAsync(userId, currentPassword, newPassword);
			return new ChangePasswordResult() { Succeeded = r.Succeeded, Errors = r.Errors };
		}

		public async Task<ChangeEmailResult> ChangeEmailAsync(string userId, string email)
		{
			ChangeEmailResult result = new ChangeEmailResult() { Succeeded = true };
			try
			{
				var u = await this.FindByIdAsync(userId);
				if (u == null)
				{
					throw new QuasaRoException("Cannot find user with id " + userId);
				}
				u.Email = email;
				// Clearing EmailConfirmed means the new address must be confirmed again.
				u.EmailConfirmed = false;
				var r = await this.UpdateAsync(u);
				if (!r.Succeeded)
				{
					result.Succeeded = false;
					result.Errors = r.Errors;
				}
			}
			catch (Exception ex)
			{
				result.Succeeded = false;
				result.Errors = new List<string> { ex.Message };
			}
			return result;
		}

		public async Task<ValidateUserResult> ValidateUserAsync(string username, string password)
		{
			// Credentials are checked first, so a wrong password gives LoginFailed even for a
			// locked-out or unapproved account. Lockout is checked before approval.
			var u = await this.FindAsync(username, password);
			if (u == null)
			{
				return ValidateUserResult.LoginFailed;
			}
			if (u.IsLockedOut)
			{
				return ValidateUserResult.AccountLockedOut;
			}
			if (!u.IsApproved)
			{
				return ValidateUserResult.AccountIsNotApproved;
			}
			return ValidateUserResult.Ok;
		}

		/// <summary>
		/// userIsOnline is not used; this returns the user or null.
		/// </summary>
		public async Task<ILocalUser> GetUserByUsernameAsync(string username, bool userIsOnline)
		{
			return await this.FindByNameAsync(username);
		}

		public async Task<IList<string>> GetRolesForUserAsync(string username)
		{
			var user = await this.FindByNameAsync(username);
			if (user == null)
			{
				throw new QuasaRoException("Cannot find user with username " + username);
			}
			return await base.GetRolesAsync(user.Id);
		}

		async Task<LocalIdentityResult> ILocalUserManager.RemoveLoginAsync(string userId, UserLoginInfo loginInfo)
		{
			var r = await base.RemoveLoginAsync(userId, loginInfo);
			return new LocalIdentityResult() { Succeeded = r.Succeeded, Errors = r.Errors };
		}

		public async Task<LocalIdentityResult> SetLockedOutAsync(string userId, bool userIsLockedOut)
		{
			var u = await this.FindByIdAsync(userId);
			if (u == null)
			{
				throw new QuasaRoException("Cannot find user with id " + userId);
			}
			// Unlocking only clears the end date and leaves LockoutEnabled as it is.
			if (!userIsLockedOut)
			{
				u.LockoutEndDateUtc = null;
			}
			else
			{
				u.LockoutEnabled = true;
				// An end date a thousand years ahead keeps the account locked until it is unlocked
				// here.
				u.LockoutEndDateUtc = DateTime.UtcNow.AddYears(1000);
			}
			var r = await this.UpdateAsync(u);
			return new LocalIdentityResult() { Succeeded = r.Succeeded, Errors = r.Errors };
		}

		public async Task<LocalIdentityResult> SetIsApprovedAsync(string userId, bool userIsApproved)
		{
			var u = await this.FindByIdAsync(userId);
			if (u == null)
			{
				throw new QuasaRoException("Cannot find user with id " + userId);
			}
			u.IsApproved = userIsApproved;
			var r = await this.UpdateAsync(u);
			return new LocalIdentityResult() { Succeeded = r.Succeeded, Errors = r.Errors };
		}

		public async Task<IList<Claim>> ValidateUserAndGetClaimsAsync(ValidateUserAndGetClaimsRequest request)
		{
			// Invalid input raises argument exceptions, while a locked-out user raises
			// QuasaRoException.
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (string.IsNullOrEmpty(request.Username)) throw new ArgumentException("You need to supply a username");

			var u = await FindByNameAsync(request.Username);
			if (u == null)
			{
				throw new ArgumentException("User with username " + request.Username + " was not found");
			}
			if (u.IsLockedOut)
			{
				throw new QuasaRoException("User is locked out");
			}
			// The claims come from the identity the user object builds through this manager.
			var p = await u.GenerateUserIdentityAsync(this);

			return p.Claims.ToList();

		}
	}
}
