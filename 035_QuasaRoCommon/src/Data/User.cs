using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A user as QuasaRo sees it: name, roles and the identities (claims, groups) that vault access
    /// and global roles are granted to.
    /// </summary>
    [Serializable]
    public class User : IUser
    {
        private const string HostManagementClaimType = "http://schemas.quasaro.se/ws/2016/identity/claims/hostManagementClaimType";

        private IList<string> _identities = new List<string>();

        public string Username { get; set; }

        public string Name { get; set; }

        public virtual IList<string> Roles { get; set; }

        public GlobalRoles GlobalRoles { get; set; }

        public bool IsHostManagement { get; set; }

        public bool IsApproved { get; set; } = true;

        [field: NonSerialized]
        public IPrincipal Principal { get; private set; }

        /// <summary>
        /// Never null.
        /// </summary>
        public IList<string> Identities
        {
            get { return _identities; }
            set { _identities = value ?? new List<string>(); }
        }

        public virtual string EmailAddress { get; set; }

        public string NameIdentifier { get; set; }

        public bool IsAuthenticated { get; set; }

        [field: NonSerialized]
        public IList<Claim> Claims { get; set; }

        public User()
        {
        }

        /// <summary>
        /// A user known only by one identity, e.g. an impersonated client.
        /// </summary>
        public User(string identity)
        {
            Username = identity;
            if (!string.IsNullOrEmpty(identity))
            {
                Identities.Add(identity);
            }
        }

        public User(IEnumerable<Claim> claims)
        {
            Claims = claims?.ToList() ?? new List<Claim>();
            ReadClaims();
        }

        /// <summary>
        /// Name, authentication and claims come from the principal; roles, e-mail, name identifier
        /// and host management from its claims when it is a ClaimsPrincipal.
        /// </summary>
        public User(IPrincipal principal)
        {
            Principal = principal ?? throw new ArgumentNullException(nameof(principal));
            Username = principal.Identity?.Name;
            Name = Username;
            IsAuthenticated = principal.Identity?.IsAuthenticated ?? false;
            Claims = (principal as ClaimsPrincipal)?.Claims.ToList() ?? new List<Claim>();
            ReadClaims();
        }

        public User(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            Principal = user.Principal;
            Username = user.Username;
            Name = user.Name;
            Roles = user.Roles == null ? null : new List<string>(user.Roles);
            GlobalRoles = user.GlobalRoles;
            IsHostManagement = user.IsHostManagement;
            IsApproved = user.IsApproved;
            Identities = new List<string>(user.Identities);
            EmailAddress = user.EmailAddress;
            NameIdentifier = user.NameIdentifier;
            IsAuthenticated = user.IsAuthenticated;
            Claims = user.Claims == null ? null : new List<Claim>(user.Claims);
        }

        private void ReadClaims()
        {
            Roles = Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).ToList();
            EmailAddress = Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value;
            NameIdentifier = Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            IsHostManagement = Claims.Any(c => c.Type == HostManagementClaimType && string.Equals(c.Value, "true", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// What a client may learn about the current user.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public string Username { get; set; }

        public string Name { get; set; }

        public string EmailAddress { get; set; }

        public GlobalRoles GlobalRoles { get; set; }

        public IList<string> Roles { get; set; }

        /// <summary>
        /// The client acting on the user's behalf, if any.
        /// </summary>
        public string ImpersonatingClient { get; set; }

        public UserInfo()
        {
        }

        public UserInfo(IUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            Username = user.Username;
            Name = (user as User)?.Name;
            EmailAddress = user.EmailAddress;
            GlobalRoles = user.GlobalRoles;
            Roles = user.Roles == null ? null : new List<string>(user.Roles);
        }
    }
}
