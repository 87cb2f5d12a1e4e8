/*
 * Extends the Identity user entity with approval, comment and date fields, and exposes it as
 * ILocalUser. GenerateUserIdentityAsync builds the cookie identity from the manager's standard
 * claims. It then adds the email, claims gathered earlier by AddExternalClaim, and an approval
 * claim. External claims are held only in a private field on this instance, so they must be added
 * before the identity is generated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace QuasaRo.Web.Security.Identity
{
    // You can add profile data for the user by adding more properties to this class, please visit http://go.microsoft.com/fwlink/?LinkID=317594 to learn more.
    public class ApplicationUser : IdentityUser, ILocalUser
    {
        public bool IsApproved { get; set; }

        public string Comment { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime? LastLoginDate { get; set; }

        public DateTime? LastLockoutDate { get; set; }

        public bool IsLockedOut
        {
            get
            {
                // A lockout counts only when it is enabled and its UTC end date is still ahead; an
                // end date one minute ago gives false.
                if (LockoutEnabled)
                {
                    DateTime? ld = LockoutEndDateUtc;
                    return ld.HasValue && ld.Value > DateTime.UtcNow;
                }
                return false;
            }
        }

        private readonly IList<Claim> _externalClaims = new List<Claim>();

        public bool HasPassword()
        {
            return (PasswordHash != null);
        }

        /// <summary>
        /// Each read projects the login rows into new LoginInfo objects, so edits to the returned
        /// list do not reach the entity.
        /// </summary>
        [NotMapped]
        IList<LoginInfo> ILocalUser.Logins
        {
            get
            {
                return Logins.Select(l => new LoginInfo(){
                    LoginProvider = l.LoginProvider,
                    ProviderKey = l.ProviderKey
                }).ToList();
            }
        }

        // Modified to accept UserManager as parameter
        public async Task<ClaimsIdentity> GenerateUserIdentityAsync(UserManager<ApplicationUser> manager)
        {
            // Note the authenticationType must match the one defined in CookieAuthenticationOptions.AuthenticationType
            ClaimsIdentity userIdentity = await manager.CreateIdentityAsync(this, DefaultAuthenticationTypes.ApplicationCookie);
            // Add custom user claims here
            if (!string.IsNullOrEmpty(Email) && !userIdentity.HasClaim(ClaimTypes.Email, Email))
            {
                // The email is added only when the identity does not already carry the same email
                // claim, which avoids a duplicate.
                userIdentity.AddClaim(new Claim(ClaimTypes.Email, Email));
            }
            // External NameIdentifier claims are dropped, keeping the user id claim set by
            // CreateIdentityAsync.
            userIdentity.AddClaims(_externalClaims.Where(c => c.Type != ClaimTypes.NameIdentifier));
            if (IsApproved)
            {
                // Unapproved users get no claim at all, rather than a false value.
                userIdentity.AddClaim(new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
            }
            return userIdentity;
        }

        public IList<string> GetRoleIds()
        {
            var roles = Roles;
            // Returns null rather than an empty list when the collection is null.
            if (roles == null)
                return null;
            return roles.Select(r => r.RoleId).ToList();
        }

        public void AddExternalClaim(string type, string value, string valueType, string issuer)
        {
            // Claims accumulate, so calling twice with the same values adds two claims.
            var claim = new Claim(type, value, valueType, issuer);
            _externalClaims.Add(claim);
        }
    }
}
