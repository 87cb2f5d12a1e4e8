// Stand-in for the Microsoft.AspNet.Identity.Owin package, which no registry serves: one manager/context per OWIN
// request (CreatePerOwinContext, Get, GetUserManager), SignInManager, the data-protector token provider and the
// security stamp validator.
using System;
using System.Globalization;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public interface IIdentityFactoryProvider<T> where T : IDisposable
    {
        T Create(IdentityFactoryOptions<T> options, IOwinContext context);
        void Dispose(IdentityFactoryOptions<T> options, T instance);
    }

    public class IdentityFactoryProvider<T> : IIdentityFactoryProvider<T> where T : class, IDisposable
    {
        public IdentityFactoryProvider()
        {
            OnDispose = (options, instance) => { };
            OnCreate = (options, context) => null;
        }

        public Func<IdentityFactoryOptions<T>, IOwinContext, T> OnCreate { get; set; }
        public Action<IdentityFactoryOptions<T>, T> OnDispose { get; set; }

        public virtual T Create(IdentityFactoryOptions<T> options, IOwinContext context)
        {
            return OnCreate(options, context);
        }

        public virtual void Dispose(IdentityFactoryOptions<T> options, T instance)
        {
            OnDispose(options, instance);
        }
    }

    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        public IDataProtectionProvider DataProtectionProvider { get; set; }
        public IIdentityFactoryProvider<T> Provider { get; set; }
    }

    /// <summary>Creates the instance for the request, keeps it in the OWIN context for the rest of the pipeline, then disposes it.</summary>
    public class IdentityFactoryMiddleware<TResult, TOptions> : OwinMiddleware
        where TResult : IDisposable
        where TOptions : IdentityFactoryOptions<TResult>
    {
        public IdentityFactoryMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Provider == null) throw new ArgumentException("options.Provider is null.", nameof(options));
            Options = options;
        }

        public TOptions Options { get; private set; }

        public override async Task Invoke(IOwinContext context)
        {
            TResult instance = Options.Provider.Create(Options, context);
            try
            {
                context.Set(instance);
                if (Next != null)
                {
                    await Next.Invoke(context);
                }
            }
            finally
            {
                Options.Provider.Dispose(Options, instance);
            }
        }
    }

    public static class OwinContextExtensions
    {
        private static readonly string IdentityKeyPrefix = "AspNet.Identity.Owin:";

        private static string GetKey(Type t)
        {
            return IdentityKeyPrefix + t.AssemblyQualifiedName;
        }

        public static IOwinContext Set<T>(this IOwinContext context, T value)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return context.Set(GetKey(typeof(T)), value);
        }

        public static T Get<T>(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return context.Get<T>(GetKey(typeof(T)));
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return context.Get<TManager>();
        }
    }

    public static class AuthenticationManagerExtensions
    {
        /// <summary>The authentication types of the request's pipeline that have a caption (external sign-in providers).</summary>
        public static System.Collections.Generic.IEnumerable<AuthenticationDescription> GetExternalAuthenticationTypes(this IAuthenticationManager manager)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            return manager.GetAuthenticationTypes(d => d.Properties != null && d.Properties.ContainsKey("Caption") && !string.IsNullOrEmpty(d.Caption));
        }
    }

    public enum SignInStatus
    {
        Success,
        LockedOut,
        RequiresVerification,
        Failure
    }

    public class SignInManager<TUser, TKey> : IDisposable
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private string _authType;

        public SignInManager(UserManager<TUser, TKey> userManager, IAuthenticationManager authenticationManager)
        {
            if (userManager == null) throw new ArgumentNullException(nameof(userManager));
            if (authenticationManager == null) throw new ArgumentNullException(nameof(authenticationManager));
            UserManager = userManager;
            AuthenticationManager = authenticationManager;
        }

        public string AuthenticationType
        {
            get { return _authType ?? DefaultAuthenticationTypes.ApplicationCookie; }
            set { _authType = value; }
        }

        public UserManager<TUser, TKey> UserManager { get; set; }
        public IAuthenticationManager AuthenticationManager { get; set; }

        public virtual Task<ClaimsIdentity> CreateUserIdentityAsync(TUser user)
        {
            return UserManager.CreateIdentityAsync(user, AuthenticationType);
        }

        public virtual async Task SignInAsync(TUser user, bool isPersistent, bool rememberBrowser)
        {
            ClaimsIdentity userIdentity = await CreateUserIdentityAsync(user);
            AuthenticationManager.SignOut(DefaultAuthenticationTypes.ExternalCookie, DefaultAuthenticationTypes.TwoFactorCookie);
            AuthenticationManager.SignIn(new AuthenticationProperties { IsPersistent = isPersistent }, userIdentity);
        }

        /// <summary>Checks lockout and password (counting failures when shouldLockout) and signs the user in.</summary>
        public virtual async Task<SignInStatus> PasswordSignInAsync(string userName, string password, bool isPersistent, bool shouldLockout)
        {
            if (UserManager == null) return SignInStatus.Failure;
            TUser user = await UserManager.FindByNameAsync(userName);
            if (user == null) return SignInStatus.Failure;
            if (UserManager.SupportsUserLockout && await UserManager.IsLockedOutAsync(user.Id)) return SignInStatus.LockedOut;
            if (await UserManager.CheckPasswordAsync(user, password))
            {
                if (UserManager.SupportsUserLockout)
                {
                    await UserManager.ResetAccessFailedCountAsync(user.Id);
                }
                if (UserManager.SupportsUserTwoFactor && await UserManager.GetTwoFactorEnabledAsync(user.Id)
                    && (await UserManager.GetValidTwoFactorProvidersAsync(user.Id)).Count > 0)
                {
                    var identity = new ClaimsIdentity(DefaultAuthenticationTypes.TwoFactorCookie);
                    identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, Convert.ToString(user.Id, CultureInfo.InvariantCulture)));
                    AuthenticationManager.SignIn(identity);
                    return SignInStatus.RequiresVerification;
                }
                await SignInAsync(user, isPersistent, false);
                return SignInStatus.Success;
            }
            if (shouldLockout && UserManager.SupportsUserLockout)
            {
                await UserManager.AccessFailedAsync(user.Id);
                if (await UserManager.IsLockedOutAsync(user.Id)) return SignInStatus.LockedOut;
            }
            return SignInStatus.Failure;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Tokens carrying the creation time, user id, purpose and security stamp, protected with the data protector; valid for TokenLifespan.</summary>
    public class DataProtectorTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            if (protector == null) throw new ArgumentNullException(nameof(protector));
            Protector = protector;
            TokenLifespan = TimeSpan.FromDays(1);
        }

        public IDataProtector Protector { get; private set; }
        public TimeSpan TokenLifespan { get; set; }

        public async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms, new UTF8Encoding(false, true), true))
            {
                writer.Write(DateTimeOffset.UtcNow.UtcTicks);
                writer.Write(Convert.ToString(user.Id, CultureInfo.InvariantCulture));
                writer.Write(purpose ?? string.Empty);
                string stamp = null;
                if (manager.SupportsUserSecurityStamp)
                {
                    stamp = await manager.GetSecurityStampAsync(user.Id);
                }
                writer.Write(stamp ?? string.Empty);
            }
            return Convert.ToBase64String(Protector.Protect(ms.ToArray()));
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            try
            {
                byte[] unprotectedData = Protector.Unprotect(Convert.FromBase64String(token));
                if (unprotectedData == null) return false;
                using (var reader = new BinaryReader(new MemoryStream(unprotectedData), new UTF8Encoding(false, true)))
                {
                    var creationTime = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    if (creationTime + TokenLifespan < DateTimeOffset.UtcNow) return false;
                    string userId = reader.ReadString();
                    if (!string.Equals(userId, Convert.ToString(user.Id, CultureInfo.InvariantCulture))) return false;
                    string purp = reader.ReadString();
                    if (!string.Equals(purp, purpose)) return false;
                    string stamp = reader.ReadString();
                    if (reader.PeekChar() != -1) return false;
                    if (manager.SupportsUserSecurityStamp)
                    {
                        return stamp == (await manager.GetSecurityStampAsync(user.Id) ?? string.Empty);
                    }
                    return stamp == string.Empty;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult(true);
        }

        public Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult(0);
        }
    }

    public class DataProtectorTokenProvider<TUser> : DataProtectorTokenProvider<TUser, string> where TUser : class, IUser<string>
    {
        public DataProtectorTokenProvider(IDataProtector protector) : base(protector)
        {
        }
    }

    public static class SecurityStampValidator
    {
        /// <summary>
        /// Every validateInterval the cookie's security stamp is compared with the user's: a changed stamp (or a missing
        /// user) signs the user out, else the identity is regenerated and the cookie re-issued.
        /// </summary>
        public static Func<CookieValidateIdentityContext, Task> OnValidateIdentity<TManager, TUser>(
            TimeSpan validateInterval, Func<TManager, TUser, Task<ClaimsIdentity>> regenerateIdentity)
            where TManager : UserManager<TUser, string>
            where TUser : class, IUser<string>
        {
            return OnValidateIdentity(validateInterval, regenerateIdentity, id => id.GetUserId());
        }

        public static Func<CookieValidateIdentityContext, Task> OnValidateIdentity<TManager, TUser, TKey>(
            TimeSpan validateInterval, Func<TManager, TUser, Task<ClaimsIdentity>> regenerateIdentityCallback, Func<ClaimsIdentity, TKey> getUserIdCallback)
            where TManager : UserManager<TUser, TKey>
            where TUser : class, IUser<TKey>
            where TKey : IEquatable<TKey>
        {
            return async context =>
            {
                DateTimeOffset currentUtc = DateTimeOffset.UtcNow;
                DateTimeOffset? issuedUtc = context.Properties.IssuedUtc;
                bool validate = issuedUtc == null || currentUtc.Subtract(issuedUtc.Value) > validateInterval;
                if (!validate) return;

                var manager = context.OwinContext.GetUserManager<TManager>();
                TKey userId = getUserIdCallback(context.Identity);
                if (manager != null && userId != null)
                {
                    TUser user = await manager.FindByIdAsync(userId);
                    bool reject = true;
                    if (user != null && manager.SupportsUserSecurityStamp)
                    {
                        string securityStamp = context.Identity.FindFirstValue(ClaimsIdentityFactory<TUser, TKey>.DefaultSecurityStampClaimType);
                        if (securityStamp == await manager.GetSecurityStampAsync(userId))
                        {
                            reject = false;
                            if (regenerateIdentityCallback != null)
                            {
                                ClaimsIdentity identity = await regenerateIdentityCallback.Invoke(manager, user);
                                if (identity != null)
                                {
                                    context.Properties.IssuedUtc = null;
                                    context.Properties.ExpiresUtc = null;
                                    context.OwinContext.Authentication.SignIn(context.Properties, identity);
                                }
                            }
                        }
                    }
                    if (reject)
                    {
                        context.RejectIdentity();
                        context.OwinContext.Authentication.SignOut(context.Options.AuthenticationType);
                    }
                }
            };
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext(createCallback, (options, instance) => instance.Dispose());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback,
            Action<IdentityFactoryOptions<T>, T> disposeCallback) where T : class, IDisposable
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (createCallback == null) throw new ArgumentNullException(nameof(createCallback));
            if (disposeCallback == null) throw new ArgumentNullException(nameof(disposeCallback));
            app.Use(typeof(IdentityFactoryMiddleware<T, IdentityFactoryOptions<T>>),
                new IdentityFactoryOptions<T>
                {
                    DataProtectionProvider = app.GetDataProtectionProvider(),
                    Provider = new IdentityFactoryProvider<T>
                    {
                        OnCreate = createCallback,
                        OnDispose = disposeCallback
                    }
                });
            return app;
        }
    }
}
