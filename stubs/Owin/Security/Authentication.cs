// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Security authentication types and the per-request IAuthenticationManager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        Active = 0,
        Passive = 1
    }

    public abstract class AuthenticationOptions
    {
        private string _authenticationType;

        protected AuthenticationOptions(string authenticationType)
        {
            Description = new AuthenticationDescription();
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }

        public string AuthenticationType
        {
            get { return _authenticationType; }
            set
            {
                _authenticationType = value;
                Description.AuthenticationType = value;
            }
        }

        public AuthenticationMode AuthenticationMode { get; set; }

        public AuthenticationDescription Description { get; set; }
    }

    public class AuthenticationDescription
    {
        private const string CaptionPropertyKey = "Caption";
        private const string AuthenticationTypePropertyKey = "AuthenticationType";

        public AuthenticationDescription()
        {
            Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public AuthenticationDescription(IDictionary<string, object> properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; private set; }

        public string AuthenticationType
        {
            get { return GetString(AuthenticationTypePropertyKey); }
            set { Properties[AuthenticationTypePropertyKey] = value; }
        }

        public string Caption
        {
            get { return GetString(CaptionPropertyKey); }
            set { Properties[CaptionPropertyKey] = value; }
        }

        private string GetString(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }
    }

    public class AuthenticationProperties
    {
        internal const string IssuedUtcKey = ".issued";
        internal const string ExpiresUtcKey = ".expires";
        internal const string IsPersistentKey = ".persistent";
        internal const string RedirectUriKey = ".redirect";
        internal const string RefreshKey = ".refresh";
        internal const string UtcDateTimeFormat = "r";

        public AuthenticationProperties()
        {
            Dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public bool IsPersistent
        {
            get { return Dictionary.ContainsKey(IsPersistentKey); }
            set
            {
                if (value) Dictionary[IsPersistentKey] = string.Empty;
                else Dictionary.Remove(IsPersistentKey);
            }
        }

        public string RedirectUri
        {
            get { return Get(RedirectUriKey); }
            set { SetOrRemove(RedirectUriKey, value); }
        }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedUtcKey); }
            set { SetOrRemove(IssuedUtcKey, value?.ToString(UtcDateTimeFormat, CultureInfo.InvariantCulture)); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresUtcKey); }
            set { SetOrRemove(ExpiresUtcKey, value?.ToString(UtcDateTimeFormat, CultureInfo.InvariantCulture)); }
        }

        public bool? AllowRefresh
        {
            get
            {
                bool value;
                return bool.TryParse(Get(RefreshKey), out value) ? value : (bool?)null;
            }
            set { SetOrRemove(RefreshKey, value?.ToString(CultureInfo.InvariantCulture)); }
        }

        private string Get(string key)
        {
            string value;
            return Dictionary.TryGetValue(key, out value) ? value : null;
        }

        private DateTimeOffset? GetDate(string key)
        {
            DateTimeOffset value;
            string text = Get(key);
            return text != null && DateTimeOffset.TryParseExact(text, UtcDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)
                ? value
                : (DateTimeOffset?)null;
        }

        private void SetOrRemove(string key, string value)
        {
            if (value != null) Dictionary[key] = value;
            else Dictionary.Remove(key);
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(IIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (identity != null)
            {
                Identity = identity as ClaimsIdentity ?? new ClaimsIdentity(identity);
            }
            Properties = properties;
            Description = description;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public AuthenticationDescription Description { get; private set; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes;
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Principal = new ClaimsPrincipal(identity);
            Identity = identity;
            Properties = properties;
        }

        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            if (principal == null) throw new ArgumentNullException(nameof(principal));
            Principal = principal;
            Identity = principal.Identities.FirstOrDefault();
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; private set; }
        public ClaimsPrincipal Principal { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
            : this(authenticationTypes, new AuthenticationProperties())
        {
        }

        public AuthenticationResponseRevoke(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes;
            Properties = properties;
        }

        public string[] AuthenticationTypes { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes(Func<AuthenticationDescription, bool> predicate);
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        Task<IEnumerable<AuthenticateResult>> AuthenticateAsync(string[] authenticationTypes);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void Challenge(params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>
    /// Keeps the sign-in, sign-out and challenge of the request in the OWIN environment, where the authentication
    /// middleware of the pipeline reads them when the response goes out; AuthenticateAsync asks the authentication
    /// middleware the request has passed.
    /// </summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        private const string ChallengeKey = "security.Challenge";
        private const string SignInKey = "security.SignIn";
        private const string SignOutKey = "security.SignOut";
        private const string HandlersKey = "security.Handlers";

        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get
            {
                IPrincipal user = _context.Request.User;
                if (user == null)
                {
                    // Anonymous request: an identity that is not authenticated.
                    return new ClaimsPrincipal(new ClaimsIdentity());
                }
                return user as ClaimsPrincipal ?? new ClaimsPrincipal(user);
            }
            set { _context.Request.User = value; }
        }

        public AuthenticationResponseChallenge AuthenticationResponseChallenge
        {
            get { return _context.Get<AuthenticationResponseChallenge>(ChallengeKey); }
            set { _context.Set(ChallengeKey, value); }
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant
        {
            get { return _context.Get<AuthenticationResponseGrant>(SignInKey); }
            set { _context.Set(SignInKey, value); }
        }

        public AuthenticationResponseRevoke AuthenticationResponseRevoke
        {
            get { return _context.Get<AuthenticationResponseRevoke>(SignOutKey); }
            set { _context.Set(SignOutKey, value); }
        }

        internal static void Register(IOwinContext context, AuthenticationHandler handler)
        {
            Handlers(context).Add(handler);
        }

        internal static void Unregister(IOwinContext context, AuthenticationHandler handler)
        {
            Handlers(context).Remove(handler);
        }

        private static List<AuthenticationHandler> Handlers(IOwinContext context)
        {
            var handlers = context.Get<List<AuthenticationHandler>>(HandlersKey);
            if (handlers == null)
            {
                handlers = new List<AuthenticationHandler>();
                context.Set(HandlersKey, handlers);
            }
            return handlers;
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return GetAuthenticationTypes(d => true);
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes(Func<AuthenticationDescription, bool> predicate)
        {
            return Handlers(_context).Select(h => h.BaseOptions.Description).Where(predicate).ToList();
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            return (await AuthenticateAsync(new[] { authenticationType })).SingleOrDefault();
        }

        public async Task<IEnumerable<AuthenticateResult>> AuthenticateAsync(string[] authenticationTypes)
        {
            var results = new List<AuthenticateResult>();
            foreach (AuthenticationHandler handler in Handlers(_context).ToList())
            {
                if (authenticationTypes.Contains(handler.BaseOptions.AuthenticationType, StringComparer.Ordinal))
                {
                    AuthenticationTicket ticket = await handler.AuthenticateAsync();
                    if (ticket != null && ticket.Identity != null)
                    {
                        results.Add(new AuthenticateResult(ticket.Identity, ticket.Properties, handler.BaseOptions.Description));
                    }
                }
            }
            return results;
        }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            AuthenticationResponseChallenge prior = AuthenticationResponseChallenge;
            if (prior == null)
            {
                AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, properties);
            }
            else
            {
                AuthenticationResponseChallenge = new AuthenticationResponseChallenge(
                    (prior.AuthenticationTypes ?? new string[0]).Concat(authenticationTypes ?? new string[0]).ToArray(),
                    properties ?? prior.Properties);
            }
        }

        public void Challenge(params string[] authenticationTypes)
        {
            Challenge(new AuthenticationProperties(), authenticationTypes);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            AuthenticationResponseRevoke priorRevoke = AuthenticationResponseRevoke;
            if (priorRevoke != null && priorRevoke.AuthenticationTypes != null)
            {
                // Signing in to a type cancels signing out of it in the same request.
                string[] remaining = priorRevoke.AuthenticationTypes
                    .Where(t => !identities.Any(i => string.Equals(i.AuthenticationType, t, StringComparison.Ordinal)))
                    .ToArray();
                AuthenticationResponseRevoke = remaining.Length == 0 ? null : new AuthenticationResponseRevoke(remaining, priorRevoke.Properties);
            }

            AuthenticationResponseGrant priorGrant = AuthenticationResponseGrant;
            if (priorGrant == null)
            {
                AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties);
            }
            else
            {
                ClaimsIdentity[] merged = priorGrant.Principal.Identities
                    .Where(i => !identities.Any(n => string.Equals(n.AuthenticationType, i.AuthenticationType, StringComparison.Ordinal)))
                    .Concat(identities)
                    .ToArray();
                AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(merged), properties ?? priorGrant.Properties);
            }
        }

        public void SignIn(params ClaimsIdentity[] identities)
        {
            SignIn(new AuthenticationProperties(), identities);
        }

        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            AuthenticationResponseGrant priorGrant = AuthenticationResponseGrant;
            if (priorGrant != null)
            {
                ClaimsIdentity[] remaining = priorGrant.Principal.Identities
                    .Where(i => !authenticationTypes.Contains(i.AuthenticationType, StringComparer.Ordinal))
                    .ToArray();
                AuthenticationResponseGrant = remaining.Length == 0 || authenticationTypes.Length == 0
                    ? null
                    : new AuthenticationResponseGrant(new ClaimsPrincipal(remaining), priorGrant.Properties);
            }

            AuthenticationResponseRevoke priorRevoke = AuthenticationResponseRevoke;
            if (priorRevoke == null || priorRevoke.AuthenticationTypes == null || authenticationTypes.Length == 0)
            {
                AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes, properties);
            }
            else
            {
                AuthenticationResponseRevoke = new AuthenticationResponseRevoke(
                    priorRevoke.AuthenticationTypes.Concat(authenticationTypes).Distinct(StringComparer.Ordinal).ToArray(),
                    properties ?? priorRevoke.Properties);
            }
        }

        public void SignOut(params string[] authenticationTypes)
        {
            SignOut(new AuthenticationProperties(), authenticationTypes);
        }
    }
}
