// Stand-in for the Microsoft.AspNet.Identity.Core package, which no registry serves:
// user, password and role validators, the claims identity factory and the token providers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>User names must be present, unique (and alphanumeric if asked); emails valid and unique if asked.</summary>
    public class UserValidator<TUser, TKey> : IIdentityValidator<TUser>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public UserValidator(UserManager<TUser, TKey> manager)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            AllowOnlyAlphanumericUserNames = true;
            Manager = manager;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }
        public bool RequireUniqueEmail { get; set; }
        private UserManager<TUser, TKey> Manager { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var errors = new List<string>();
            await ValidateUserName(item, errors);
            if (RequireUniqueEmail)
            {
                await ValidateEmailAsync(item, errors);
            }
            return errors.Count > 0 ? IdentityResult.Failed(errors.ToArray()) : IdentityResult.Success;
        }

        private async Task ValidateUserName(TUser user, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(user.UserName))
            {
                errors.Add("Name cannot be null or empty.");
            }
            else if (AllowOnlyAlphanumericUserNames && !user.UserName.All(c => char.IsLetterOrDigit(c) || c == '@' || c == '_' || c == '.'))
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture, "User name {0} is invalid, can only contain letters or digits.", user.UserName));
            }
            else
            {
                TUser owner = await Manager.FindByNameAsync(user.UserName);
                if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, user.Id))
                {
                    errors.Add(string.Format(CultureInfo.CurrentCulture, "Name {0} is already taken.", user.UserName));
                }
            }
        }

        private async Task ValidateEmailAsync(TUser user, List<string> errors)
        {
            string email = await Manager.GetEmailStore().GetEmailAsync(user);
            if (string.IsNullOrWhiteSpace(email))
            {
                errors.Add("Email cannot be null or empty.");
                return;
            }
            try
            {
                new MailAddress(email);
            }
            catch (FormatException)
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture, "Email '{0}' is invalid.", email));
                return;
            }
            TUser owner = await Manager.FindByEmailAsync(email);
            if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, user.Id))
            {
                errors.Add(string.Format(CultureInfo.CurrentCulture, "Email '{0}' is already taken.", email));
            }
        }
    }

    public class UserValidator<TUser> : UserValidator<TUser, string> where TUser : class, IUser<string>
    {
        public UserValidator(UserManager<TUser, string> manager) : base(manager)
        {
        }
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public bool RequireDigit { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item) || item.Length < RequiredLength)
                errors.Add(string.Format(CultureInfo.CurrentCulture, "Passwords must be at least {0} characters.", RequiredLength));
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit))
                errors.Add("Passwords must have at least one non letter or digit character.");
            if (RequireDigit && item.All(c => !char.IsDigit(c)))
                errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && item.All(c => !char.IsLower(c)))
                errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            if (RequireUppercase && item.All(c => !char.IsUpper(c)))
                errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(string.Join(" ", errors)));
        }
    }

    public class RoleValidator<TRole, TKey> : IIdentityValidator<TRole>
        where TRole : class, IRole<TKey>
        where TKey : IEquatable<TKey>
    {
        public RoleValidator(RoleManager<TRole, TKey> manager)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            Manager = manager;
        }

        private RoleManager<TRole, TKey> Manager { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TRole item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                return IdentityResult.Failed("Name cannot be null or empty.");
            }
            TRole owner = await Manager.FindByNameAsync(item.Name);
            if (owner != null && !EqualityComparer<TKey>.Default.Equals(owner.Id, item.Id))
            {
                return IdentityResult.Failed(string.Format(CultureInfo.CurrentCulture, "Name {0} is already taken.", item.Name));
            }
            return IdentityResult.Success;
        }
    }

    public class RoleValidator<TRole> : RoleValidator<TRole, string> where TRole : class, IRole<string>
    {
        public RoleValidator(RoleManager<TRole, string> manager) : base(manager)
        {
        }
    }

    public interface IClaimsIdentityFactory<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType);
    }

    /// <summary>Identity with the user's id, name, security stamp, roles and claims.</summary>
    public class ClaimsIdentityFactory<TUser, TKey> : IClaimsIdentityFactory<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        internal const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        internal const string DefaultIdentityProviderClaimValue = "ASP.NET Identity";
        public const string DefaultSecurityStampClaimType = "AspNet.Identity.SecurityStamp";

        public ClaimsIdentityFactory()
        {
            RoleClaimType = ClaimsIdentity.DefaultRoleClaimType;
            UserIdClaimType = ClaimTypes.NameIdentifier;
            UserNameClaimType = ClaimsIdentity.DefaultNameClaimType;
            SecurityStampClaimType = DefaultSecurityStampClaimType;
        }

        public string RoleClaimType { get; set; }
        public string UserNameClaimType { get; set; }
        public string UserIdClaimType { get; set; }
        public string SecurityStampClaimType { get; set; }

        public virtual async Task<ClaimsIdentity> CreateAsync(UserManager<TUser, TKey> manager, TUser user, string authenticationType)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            if (user == null) throw new ArgumentNullException(nameof(user));
            var id = new ClaimsIdentity(authenticationType, UserNameClaimType, RoleClaimType);
            id.AddClaim(new Claim(UserIdClaimType, Convert.ToString(user.Id, CultureInfo.InvariantCulture), ClaimValueTypes.String));
            id.AddClaim(new Claim(UserNameClaimType, user.UserName, ClaimValueTypes.String));
            id.AddClaim(new Claim(IdentityProviderClaimType, DefaultIdentityProviderClaimValue, ClaimValueTypes.String));
            if (manager.SupportsUserSecurityStamp)
            {
                id.AddClaim(new Claim(SecurityStampClaimType, await manager.GetSecurityStampAsync(user.Id)));
            }
            if (manager.SupportsUserRole)
            {
                foreach (string roleName in await manager.GetRolesAsync(user.Id))
                {
                    id.AddClaim(new Claim(RoleClaimType, roleName, ClaimValueTypes.String));
                }
            }
            if (manager.SupportsUserClaim)
            {
                id.AddClaims(await manager.GetClaimsAsync(user.Id));
            }
            return id;
        }
    }

    public interface IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user);
        Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user);
        Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user);
    }

    /// <summary>Six-digit time-based codes (RFC 6238, 3-minute steps) keyed by the user's security stamp.</summary>
    public class TotpSecurityStampBasedTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        private static readonly TimeSpan Timestep = TimeSpan.FromMinutes(3);

        public virtual Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult(0);
        }

        public virtual Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult(manager.SupportsUserSecurityStamp);
        }

        public virtual async Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            byte[] key = await GetKey(manager, user);
            string modifier = await GetUserModifierAsync(purpose, manager, user);
            return Compute(key, CurrentStep(), modifier).ToString("D6", CultureInfo.InvariantCulture);
        }

        public virtual async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            int code;
            if (!int.TryParse(token, out code)) return false;
            byte[] key = await GetKey(manager, user);
            string modifier = await GetUserModifierAsync(purpose, manager, user);
            ulong step = CurrentStep();
            for (int i = -2; i <= 2; i++)
            {
                if (Compute(key, (ulong)((long)step + i), modifier) == code) return true;
            }
            return false;
        }

        public virtual Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult("Totp:" + purpose + ":" + user.Id);
        }

        private static async Task<byte[]> GetKey(UserManager<TUser, TKey> manager, TUser user)
        {
            return Encoding.Unicode.GetBytes(await manager.GetSecurityStampAsync(user.Id) ?? string.Empty);
        }

        private static ulong CurrentStep()
        {
            return (ulong)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / Timestep.Ticks);
        }

        private static int Compute(byte[] key, ulong step, string modifier)
        {
            byte[] stepBytes = BitConverter.GetBytes((long)step);
            if (BitConverter.IsLittleEndian) Array.Reverse(stepBytes);
            byte[] modifierBytes = Encoding.UTF8.GetBytes(modifier ?? string.Empty);
            byte[] data = stepBytes.Concat(modifierBytes).ToArray();
            using (var hmac = new HMACSHA1(key))
            {
                byte[] hash = hmac.ComputeHash(data);
                int offset = hash[hash.Length - 1] & 0xf;
                int binary = ((hash[offset] & 0x7f) << 24) | ((hash[offset + 1] & 0xff) << 16) | ((hash[offset + 2] & 0xff) << 8) | (hash[offset + 3] & 0xff);
                return binary % 1000000;
            }
        }
    }

    public class EmailTokenProvider<TUser, TKey> : TotpSecurityStampBasedTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public string Subject { get; set; } = string.Empty;
        public string BodyFormat { get; set; } = "{0}";

        public override async Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            string email = await manager.GetEmailAsync(user.Id);
            return !string.IsNullOrWhiteSpace(email) && await manager.IsEmailConfirmedAsync(user.Id);
        }

        public override async Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return "Email:" + purpose + ":" + await manager.GetEmailAsync(user.Id);
        }

        public override Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            return manager.SendEmailAsync(user.Id, Subject, string.Format(CultureInfo.CurrentCulture, BodyFormat, token));
        }
    }

    public class EmailTokenProvider<TUser> : EmailTokenProvider<TUser, string> where TUser : class, IUser<string>
    {
    }

    public class PhoneNumberTokenProvider<TUser, TKey> : TotpSecurityStampBasedTokenProvider<TUser, TKey>
        where TUser : class, IUser<TKey>
        where TKey : IEquatable<TKey>
    {
        public string MessageFormat { get; set; } = "{0}";

        public override async Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user)
        {
            string phoneNumber = await manager.GetPhoneNumberAsync(user.Id);
            return !string.IsNullOrWhiteSpace(phoneNumber) && await manager.IsPhoneNumberConfirmedAsync(user.Id);
        }

        public override async Task<string> GetUserModifierAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            return "PhoneNumber:" + purpose + ":" + await manager.GetPhoneNumberAsync(user.Id);
        }

        public override Task NotifyAsync(string token, UserManager<TUser, TKey> manager, TUser user)
        {
            return manager.SendSmsAsync(user.Id, string.Format(CultureInfo.CurrentCulture, MessageFormat, token));
        }
    }

    public class PhoneNumberTokenProvider<TUser> : PhoneNumberTokenProvider<TUser, string> where TUser : class, IUser<string>
    {
    }
}
