// Stand-in for the Microsoft.AspNet.Identity.Core package, which no registry serves:
// UserManager (users, passwords, logins, roles, claims, security stamps, tokens, lockout) and RoleManager over the stores.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser, TKey> : IDisposable
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private readonly Dictionary<string, IUserTokenProvider<TUser, TKey>> _factors = new Dictionary<string, IUserTokenProvider<TUser, TKey>>();
        private IIdentityValidator<TUser> _userValidator;
        private bool _disposed;

        public UserManager(IUserStore<TUser, TKey> store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            Store = store;
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordValidator = new MinimumLengthValidator(6);
            PasswordHasher = new PasswordHasher();
            ClaimsIdentityFactory = new ClaimsIdentityFactory<TUser, TKey>();
            DefaultAccountLockoutTimeSpan = TimeSpan.Zero;
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }
        public IPasswordHasher PasswordHasher { get; set; }
        public IIdentityValidator<TUser> UserValidator { get { return _userValidator; } set { _userValidator = value; } }
        public IIdentityValidator<string> PasswordValidator { get; set; }
        public IClaimsIdentityFactory<TUser, TKey> ClaimsIdentityFactory { get; set; }
        public IIdentityMessageService EmailService { get; set; }
        public IIdentityMessageService SmsService { get; set; }
        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }
        public IDictionary<string, IUserTokenProvider<TUser, TKey>> TwoFactorProviders { get { return _factors; } }

        public virtual bool SupportsUserPassword { get { return Store is IUserPasswordStore<TUser, TKey>; } }
        public virtual bool SupportsUserSecurityStamp { get { return Store is IUserSecurityStampStore<TUser, TKey>; } }
        public virtual bool SupportsUserRole { get { return Store is IUserRoleStore<TUser, TKey>; } }
        public virtual bool SupportsUserLogin { get { return Store is IUserLoginStore<TUser, TKey>; } }
        public virtual bool SupportsUserClaim { get { return Store is IUserClaimStore<TUser, TKey>; } }
        public virtual bool SupportsUserEmail { get { return Store is IUserEmailStore<TUser, TKey>; } }
        public virtual bool SupportsUserLockout { get { return Store is IUserLockoutStore<TUser, TKey>; } }
        public virtual bool SupportsUserTwoFactor { get { return Store is IUserTwoFactorStore<TUser, TKey>; } }
        public virtual bool SupportsQueryableUsers { get { return Store is IQueryableUserStore<TUser, TKey>; } }

        public virtual IQueryable<TUser> Users
        {
            get
            {
                var store = Store as IQueryableUserStore<TUser, TKey>;
                if (store == null) throw new NotSupportedException("Store does not implement IQueryableUserStore<TUser>.");
                return store.Users;
            }
        }

        public void RegisterTwoFactorProvider(string twoFactorProvider, IUserTokenProvider<TUser, TKey> provider)
        {
            if (twoFactorProvider == null) throw new ArgumentNullException(nameof(twoFactorProvider));
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            TwoFactorProviders[twoFactorProvider] = provider;
        }

        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            return ClaimsIdentityFactory.CreateAsync(this, user, authenticationType);
        }

        // Users

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            ThrowIfDisposed();
            await UpdateSecurityStampInternal(user);
            IdentityResult result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            if (UserLockoutEnabledByDefault && SupportsUserLockout)
            {
                await GetUserLockoutStore().SetLockoutEnabledAsync(user, true);
            }
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            ThrowIfDisposed();
            IUserPasswordStore<TUser, TKey> passwordStore = GetPasswordStore();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (password == null) throw new ArgumentNullException(nameof(password));
            IdentityResult result = await UpdatePassword(passwordStore, user, password);
            if (!result.Succeeded) return result;
            return await CreateAsync(user);
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            IdentityResult result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            await Store.DeleteAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            ThrowIfDisposed();
            return Store.FindByIdAsync(userId);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            if (userName == null) throw new ArgumentNullException(nameof(userName));
            return Store.FindByNameAsync(userName);
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            ThrowIfDisposed();
            if (email == null) throw new ArgumentNullException(nameof(email));
            return GetEmailStore().FindByEmailAsync(email);
        }

        // Passwords

        /// <summary>The user of that name when the password matches, else null.</summary>
        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            ThrowIfDisposed();
            TUser user = await FindByNameAsync(userName);
            if (user == null) return null;
            return await CheckPasswordAsync(user, password) ? user : null;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            ThrowIfDisposed();
            if (user == null) return false;
            return await VerifyPasswordAsync(GetPasswordStore(), user, password);
        }

        public virtual async Task<bool> HasPasswordAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetPasswordStore().HasPasswordAsync(user);
        }

        public virtual async Task<IdentityResult> AddPasswordAsync(TKey userId, string password)
        {
            IUserPasswordStore<TUser, TKey> passwordStore = GetPasswordStore();
            TUser user = await FindUserOrThrow(userId);
            if (await passwordStore.GetPasswordHashAsync(user) != null)
            {
                return IdentityResult.Failed("User already has a password set.");
            }
            IdentityResult result = await UpdatePassword(passwordStore, user, password);
            if (!result.Succeeded) return result;
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword)
        {
            IUserPasswordStore<TUser, TKey> passwordStore = GetPasswordStore();
            TUser user = await FindUserOrThrow(userId);
            if (await VerifyPasswordAsync(passwordStore, user, currentPassword))
            {
                IdentityResult result = await UpdatePassword(passwordStore, user, newPassword);
                if (!result.Succeeded) return result;
                return await UpdateAsync(user);
            }
            return IdentityResult.Failed("Incorrect password.");
        }

        public virtual async Task<IdentityResult> RemovePasswordAsync(TKey userId)
        {
            IUserPasswordStore<TUser, TKey> passwordStore = GetPasswordStore();
            TUser user = await FindUserOrThrow(userId);
            await passwordStore.SetPasswordHashAsync(user, null);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        public virtual Task<string> GeneratePasswordResetTokenAsync(TKey userId)
        {
            return GenerateUserTokenAsync("ResetPassword", userId);
        }

        public virtual async Task<IdentityResult> ResetPasswordAsync(TKey userId, string token, string newPassword)
        {
            TUser user = await FindUserOrThrow(userId);
            if (!await VerifyUserTokenAsync(userId, "ResetPassword", token))
            {
                return IdentityResult.Failed("Invalid token.");
            }
            IdentityResult result = await UpdatePassword(GetPasswordStore(), user, newPassword);
            if (!result.Succeeded) return result;
            return await UpdateAsync(user);
        }

        protected virtual async Task<IdentityResult> UpdatePassword(IUserPasswordStore<TUser, TKey> passwordStore, TUser user, string newPassword)
        {
            IdentityResult result = await PasswordValidator.ValidateAsync(newPassword);
            if (!result.Succeeded) return result;
            await passwordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            await UpdateSecurityStampInternal(user);
            return IdentityResult.Success;
        }

        protected virtual async Task<bool> VerifyPasswordAsync(IUserPasswordStore<TUser, TKey> store, TUser user, string password)
        {
            string hash = await store.GetPasswordHashAsync(user);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        // Security stamp

        public virtual async Task<string> GetSecurityStampAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetSecurityStore().GetSecurityStampAsync(user);
        }

        public virtual async Task<IdentityResult> UpdateSecurityStampAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            await GetSecurityStore().SetSecurityStampAsync(user, NewSecurityStamp());
            return await UpdateAsync(user);
        }

        private async Task UpdateSecurityStampInternal(TUser user)
        {
            if (SupportsUserSecurityStamp)
            {
                await GetSecurityStore().SetSecurityStampAsync(user, NewSecurityStamp());
            }
        }

        private static string NewSecurityStamp()
        {
            return Guid.NewGuid().ToString();
        }

        // Logins

        public virtual Task<TUser> FindAsync(UserLoginInfo login)
        {
            ThrowIfDisposed();
            return GetLoginStore().FindAsync(login);
        }

        public virtual async Task<IList<UserLoginInfo>> GetLoginsAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetLoginStore().GetLoginsAsync(user);
        }

        public virtual async Task<IdentityResult> AddLoginAsync(TKey userId, UserLoginInfo login)
        {
            IUserLoginStore<TUser, TKey> loginStore = GetLoginStore();
            if (login == null) throw new ArgumentNullException(nameof(login));
            TUser user = await FindUserOrThrow(userId);
            TUser existingUser = await FindAsync(login);
            if (existingUser != null)
            {
                return IdentityResult.Failed("A user with that external login already exists.");
            }
            await loginStore.AddLoginAsync(user, login);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveLoginAsync(TKey userId, UserLoginInfo login)
        {
            IUserLoginStore<TUser, TKey> loginStore = GetLoginStore();
            if (login == null) throw new ArgumentNullException(nameof(login));
            TUser user = await FindUserOrThrow(userId);
            await loginStore.RemoveLoginAsync(user, login);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        // Roles

        public virtual async Task<IdentityResult> AddToRoleAsync(TKey userId, string role)
        {
            IUserRoleStore<TUser, TKey> userRoleStore = GetUserRoleStore();
            TUser user = await FindUserOrThrow(userId);
            IList<string> userRoles = await userRoleStore.GetRolesAsync(user);
            if (userRoles.Contains(role))
            {
                return IdentityResult.Failed("User already in role.");
            }
            await userRoleStore.AddToRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(TKey userId, string role)
        {
            IUserRoleStore<TUser, TKey> userRoleStore = GetUserRoleStore();
            TUser user = await FindUserOrThrow(userId);
            if (!await userRoleStore.IsInRoleAsync(user, role))
            {
                return IdentityResult.Failed("User is not in role.");
            }
            await userRoleStore.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<string>> GetRolesAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetUserRoleStore().GetRolesAsync(user);
        }

        public virtual async Task<bool> IsInRoleAsync(TKey userId, string role)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetUserRoleStore().IsInRoleAsync(user, role);
        }

        // Claims

        public virtual async Task<IList<Claim>> GetClaimsAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetClaimStore().GetClaimsAsync(user);
        }

        public virtual async Task<IdentityResult> AddClaimAsync(TKey userId, Claim claim)
        {
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            TUser user = await FindUserOrThrow(userId);
            await GetClaimStore().AddClaimAsync(user, claim);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveClaimAsync(TKey userId, Claim claim)
        {
            TUser user = await FindUserOrThrow(userId);
            await GetClaimStore().RemoveClaimAsync(user, claim);
            return await UpdateAsync(user);
        }

        // Email and phone

        public virtual async Task<string> GetEmailAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetEmailStore().GetEmailAsync(user);
        }

        public virtual async Task<IdentityResult> SetEmailAsync(TKey userId, string email)
        {
            IUserEmailStore<TUser, TKey> store = GetEmailStore();
            TUser user = await FindUserOrThrow(userId);
            await store.SetEmailAsync(user, email);
            await store.SetEmailConfirmedAsync(user, false);
            await UpdateSecurityStampInternal(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<bool> IsEmailConfirmedAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetEmailStore().GetEmailConfirmedAsync(user);
        }

        public virtual Task<string> GenerateEmailConfirmationTokenAsync(TKey userId)
        {
            return GenerateUserTokenAsync("Confirmation", userId);
        }

        public virtual async Task<IdentityResult> ConfirmEmailAsync(TKey userId, string token)
        {
            IUserEmailStore<TUser, TKey> store = GetEmailStore();
            TUser user = await FindUserOrThrow(userId);
            if (!await VerifyUserTokenAsync(userId, "Confirmation", token))
            {
                return IdentityResult.Failed("Invalid token.");
            }
            await store.SetEmailConfirmedAsync(user, true);
            return await UpdateAsync(user);
        }

        public virtual async Task<string> GetPhoneNumberAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetPhoneNumberStore().GetPhoneNumberAsync(user);
        }

        public virtual async Task<bool> IsPhoneNumberConfirmedAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetPhoneNumberStore().GetPhoneNumberConfirmedAsync(user);
        }

        public virtual async Task SendEmailAsync(TKey userId, string subject, string body)
        {
            if (EmailService != null)
            {
                await EmailService.SendAsync(new IdentityMessage { Destination = await GetEmailAsync(userId), Subject = subject, Body = body });
            }
        }

        public virtual async Task SendSmsAsync(TKey userId, string message)
        {
            if (SmsService != null)
            {
                await SmsService.SendAsync(new IdentityMessage { Destination = await GetPhoneNumberAsync(userId), Body = message });
            }
        }

        // Tokens and two-factor

        public virtual async Task<string> GenerateUserTokenAsync(string purpose, TKey userId)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            TUser user = await FindUserOrThrow(userId);
            return await UserTokenProvider.GenerateAsync(purpose, this, user);
        }

        public virtual async Task<bool> VerifyUserTokenAsync(TKey userId, string purpose, string token)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            TUser user = await FindUserOrThrow(userId);
            return await UserTokenProvider.ValidateAsync(purpose, token, this, user);
        }

        public virtual async Task<bool> GetTwoFactorEnabledAsync(TKey userId)
        {
            var store = Store as IUserTwoFactorStore<TUser, TKey>;
            if (store == null) throw new NotSupportedException("Store does not implement IUserTwoFactorStore<TUser>.");
            TUser user = await FindUserOrThrow(userId);
            return await store.GetTwoFactorEnabledAsync(user);
        }

        public virtual async Task<IList<string>> GetValidTwoFactorProvidersAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            var results = new List<string>();
            foreach (KeyValuePair<string, IUserTokenProvider<TUser, TKey>> f in TwoFactorProviders)
            {
                if (await f.Value.IsValidProviderForUserAsync(this, user)) results.Add(f.Key);
            }
            return results;
        }

        public virtual async Task<string> GenerateTwoFactorTokenAsync(TKey userId, string twoFactorProvider)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetTwoFactorProvider(twoFactorProvider).GenerateAsync(twoFactorProvider, this, user);
        }

        public virtual async Task<bool> VerifyTwoFactorTokenAsync(TKey userId, string twoFactorProvider, string token)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetTwoFactorProvider(twoFactorProvider).ValidateAsync(twoFactorProvider, token, this, user);
        }

        public virtual async Task<IdentityResult> NotifyTwoFactorTokenAsync(TKey userId, string twoFactorProvider, string token)
        {
            TUser user = await FindUserOrThrow(userId);
            await GetTwoFactorProvider(twoFactorProvider).NotifyAsync(token, this, user);
            return IdentityResult.Success;
        }

        private IUserTokenProvider<TUser, TKey> GetTwoFactorProvider(string twoFactorProvider)
        {
            IUserTokenProvider<TUser, TKey> provider;
            if (!TwoFactorProviders.TryGetValue(twoFactorProvider, out provider))
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "No IUserTwoFactorProvider for '{0}' is registered.", twoFactorProvider));
            return provider;
        }

        // Lockout

        public virtual async Task<bool> IsLockedOutAsync(TKey userId)
        {
            IUserLockoutStore<TUser, TKey> store = GetUserLockoutStore();
            TUser user = await FindUserOrThrow(userId);
            if (!await store.GetLockoutEnabledAsync(user)) return false;
            DateTimeOffset lockoutTime = await store.GetLockoutEndDateAsync(user);
            return lockoutTime >= DateTimeOffset.UtcNow;
        }

        public virtual async Task<IdentityResult> SetLockoutEnabledAsync(TKey userId, bool enabled)
        {
            TUser user = await FindUserOrThrow(userId);
            await GetUserLockoutStore().SetLockoutEnabledAsync(user, enabled);
            return await UpdateAsync(user);
        }

        public virtual async Task<bool> GetLockoutEnabledAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetUserLockoutStore().GetLockoutEnabledAsync(user);
        }

        public virtual async Task<DateTimeOffset> GetLockoutEndDateAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetUserLockoutStore().GetLockoutEndDateAsync(user);
        }

        public virtual async Task<IdentityResult> SetLockoutEndDateAsync(TKey userId, DateTimeOffset lockoutEnd)
        {
            IUserLockoutStore<TUser, TKey> store = GetUserLockoutStore();
            TUser user = await FindUserOrThrow(userId);
            if (!await store.GetLockoutEnabledAsync(user))
            {
                return IdentityResult.Failed("Lockout is not enabled for this user.");
            }
            await store.SetLockoutEndDateAsync(user, lockoutEnd);
            return await UpdateAsync(user);
        }

        /// <summary>Counts a failed sign-in; at MaxFailedAccessAttemptsBeforeLockout the user is locked for DefaultAccountLockoutTimeSpan.</summary>
        public virtual async Task<IdentityResult> AccessFailedAsync(TKey userId)
        {
            IUserLockoutStore<TUser, TKey> store = GetUserLockoutStore();
            TUser user = await FindUserOrThrow(userId);
            int count = await store.IncrementAccessFailedCountAsync(user);
            if (count >= MaxFailedAccessAttemptsBeforeLockout)
            {
                await store.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(DefaultAccountLockoutTimeSpan));
                await store.ResetAccessFailedCountAsync(user);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> ResetAccessFailedCountAsync(TKey userId)
        {
            IUserLockoutStore<TUser, TKey> store = GetUserLockoutStore();
            TUser user = await FindUserOrThrow(userId);
            if (await store.GetAccessFailedCountAsync(user) == 0) return IdentityResult.Success;
            await store.ResetAccessFailedCountAsync(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<int> GetAccessFailedCountAsync(TKey userId)
        {
            TUser user = await FindUserOrThrow(userId);
            return await GetUserLockoutStore().GetAccessFailedCountAsync(user);
        }

        // Stores

        private async Task<TUser> FindUserOrThrow(TKey userId)
        {
            ThrowIfDisposed();
            TUser user = await FindByIdAsync(userId);
            if (user == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "UserId not found."));
            }
            return user;
        }

        private TStore GetStore<TStore>(string name) where TStore : class
        {
            var store = Store as TStore;
            if (store == null) throw new NotSupportedException("Store does not implement " + name + ".");
            return store;
        }

        private IUserPasswordStore<TUser, TKey> GetPasswordStore() { return GetStore<IUserPasswordStore<TUser, TKey>>("IUserPasswordStore<TUser>"); }
        private IUserSecurityStampStore<TUser, TKey> GetSecurityStore() { return GetStore<IUserSecurityStampStore<TUser, TKey>>("IUserSecurityStampStore<TUser>"); }
        private IUserLoginStore<TUser, TKey> GetLoginStore() { return GetStore<IUserLoginStore<TUser, TKey>>("IUserLoginStore<TUser>"); }
        private IUserRoleStore<TUser, TKey> GetUserRoleStore() { return GetStore<IUserRoleStore<TUser, TKey>>("IUserRoleStore<TUser>"); }
        private IUserClaimStore<TUser, TKey> GetClaimStore() { return GetStore<IUserClaimStore<TUser, TKey>>("IUserClaimStore<TUser>"); }
        internal IUserEmailStore<TUser, TKey> GetEmailStore() { return GetStore<IUserEmailStore<TUser, TKey>>("IUserEmailStore<TUser>"); }
        private IUserPhoneNumberStore<TUser, TKey> GetPhoneNumberStore() { return GetStore<IUserPhoneNumberStore<TUser, TKey>>("IUserPhoneNumberStore<TUser>"); }
        private IUserLockoutStore<TUser, TKey> GetUserLockoutStore() { return GetStore<IUserLockoutStore<TUser, TKey>>("IUserLockoutStore<TUser>"); }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }

        private sealed class MinimumLengthValidator : IIdentityValidator<string>
        {
            private readonly int _requiredLength;

            public MinimumLengthValidator(int requiredLength)
            {
                _requiredLength = requiredLength;
            }

            public Task<IdentityResult> ValidateAsync(string item)
            {
                return Task.FromResult(string.IsNullOrWhiteSpace(item) || item.Length < _requiredLength
                    ? IdentityResult.Failed(string.Format(CultureInfo.CurrentCulture, "Passwords must be at least {0} characters.", _requiredLength))
                    : IdentityResult.Success);
            }
        }
    }

    public class UserManager<TUser> : UserManager<TUser, string> where TUser : class, IUser<string>
    {
        public UserManager(IUserStore<TUser> store) : base(store)
        {
        }
    }

    public class RoleManager<TRole, TKey> : IDisposable
        where TRole : class, IRole<TKey>
        where TKey : IEquatable<TKey>
    {
        private bool _disposed;

        public RoleManager(IRoleStore<TRole, TKey> store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            Store = store;
            RoleValidator = new RoleValidator<TRole, TKey>(this);
        }

        protected IRoleStore<TRole, TKey> Store { get; private set; }
        public IIdentityValidator<TRole> RoleValidator { get; set; }

        public virtual IQueryable<TRole> Roles
        {
            get
            {
                var store = Store as IQueryableRoleStore<TRole, TKey>;
                if (store == null) throw new NotSupportedException("Store does not implement IQueryableRoleStore<TRole>.");
                return store.Roles;
            }
        }

        public virtual async Task<IdentityResult> CreateAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            IdentityResult result = await RoleValidator.ValidateAsync(role);
            if (!result.Succeeded) return result;
            await Store.CreateAsync(role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            IdentityResult result = await RoleValidator.ValidateAsync(role);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            await Store.DeleteAsync(role);
            return IdentityResult.Success;
        }

        public virtual async Task<bool> RoleExistsAsync(string roleName)
        {
            ThrowIfDisposed();
            if (roleName == null) throw new ArgumentNullException(nameof(roleName));
            return await FindByNameAsync(roleName) != null;
        }

        public virtual Task<TRole> FindByIdAsync(TKey roleId)
        {
            ThrowIfDisposed();
            return Store.FindByIdAsync(roleId);
        }

        public virtual Task<TRole> FindByNameAsync(string roleName)
        {
            ThrowIfDisposed();
            if (roleName == null) throw new ArgumentNullException(nameof(roleName));
            return Store.FindByNameAsync(roleName);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }
    }

    public class RoleManager<TRole> : RoleManager<TRole, string> where TRole : class, IRole<string>
    {
        public RoleManager(IRoleStore<TRole, string> store) : base(store)
        {
        }
    }
}
