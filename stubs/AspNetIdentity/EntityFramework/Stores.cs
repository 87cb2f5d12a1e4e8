// Stand-in for the Microsoft.AspNet.Identity.EntityFramework package, which no registry serves:
// UserStore and RoleStore over an EF6 DbContext.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class UserStore<TUser, TRole, TKey, TUserLogin, TUserRole, TUserClaim> :
        IUserLoginStore<TUser, TKey>,
        IUserClaimStore<TUser, TKey>,
        IUserRoleStore<TUser, TKey>,
        IUserPasswordStore<TUser, TKey>,
        IUserSecurityStampStore<TUser, TKey>,
        IQueryableUserStore<TUser, TKey>,
        IUserEmailStore<TUser, TKey>,
        IUserPhoneNumberStore<TUser, TKey>,
        IUserTwoFactorStore<TUser, TKey>,
        IUserLockoutStore<TUser, TKey>
        where TKey : IEquatable<TKey>
        where TUser : IdentityUser<TKey, TUserLogin, TUserRole, TUserClaim>
        where TRole : IdentityRole<TKey, TUserRole>
        where TUserLogin : IdentityUserLogin<TKey>, new()
        where TUserRole : IdentityUserRole<TKey>, new()
        where TUserClaim : IdentityUserClaim<TKey>, new()
    {
        private readonly IDbSet<TUserLogin> _logins;
        private readonly IDbSet<TUserClaim> _userClaims;
        private readonly IDbSet<TUserRole> _userRoles;
        private readonly IDbSet<TRole> _roles;
        private readonly DbSet<TUser> _users;
        private bool _disposed;

        public UserStore(DbContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            Context = context;
            AutoSaveChanges = true;
            _users = context.Set<TUser>();
            _roles = context.Set<TRole>();
            _logins = context.Set<TUserLogin>();
            _userClaims = context.Set<TUserClaim>();
            _userRoles = context.Set<TUserRole>();
        }

        public DbContext Context { get; private set; }
        public bool DisposeContext { get; set; }
        public bool AutoSaveChanges { get; set; }
        public IQueryable<TUser> Users { get { return _users; } }

        public virtual async Task CreateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            _users.Add(user);
            await SaveChanges();
        }

        public virtual async Task UpdateAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (Context.Entry(user).State == EntityState.Detached)
            {
                _users.Attach(user);
                Context.Entry(user).State = EntityState.Modified;
            }
            await SaveChanges();
        }

        public virtual async Task DeleteAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            _users.Remove(user);
            await SaveChanges();
        }

        public virtual Task<TUser> FindByIdAsync(TKey userId)
        {
            ThrowIfDisposed();
            return _users.Include(u => u.Roles).Include(u => u.Claims).Include(u => u.Logins)
                .FirstOrDefaultAsync(u => u.Id.Equals(userId));
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            ThrowIfDisposed();
            return _users.Include(u => u.Roles).Include(u => u.Claims).Include(u => u.Logins)
                .FirstOrDefaultAsync(u => u.UserName.ToUpper() == userName.ToUpper());
        }

        // Logins

        public virtual Task AddLoginAsync(TUser user, UserLoginInfo login)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (login == null) throw new ArgumentNullException(nameof(login));
            _logins.Add(new TUserLogin { UserId = user.Id, ProviderKey = login.ProviderKey, LoginProvider = login.LoginProvider });
            return Task.FromResult(0);
        }

        public virtual Task RemoveLoginAsync(TUser user, UserLoginInfo login)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (login == null) throw new ArgumentNullException(nameof(login));
            TUserLogin entry = user.Logins.SingleOrDefault(l => l.LoginProvider == login.LoginProvider && l.ProviderKey == login.ProviderKey);
            if (entry != null)
            {
                _logins.Remove(entry);
            }
            return Task.FromResult(0);
        }

        public virtual Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            return Task.FromResult<IList<UserLoginInfo>>(user.Logins.Select(l => new UserLoginInfo(l.LoginProvider, l.ProviderKey)).ToList());
        }

        public virtual async Task<TUser> FindAsync(UserLoginInfo login)
        {
            ThrowIfDisposed();
            if (login == null) throw new ArgumentNullException(nameof(login));
            string provider = login.LoginProvider;
            string key = login.ProviderKey;
            TUserLogin userLogin = await _logins.FirstOrDefaultAsync(l => l.LoginProvider == provider && l.ProviderKey == key);
            return userLogin == null ? null : await FindByIdAsync(userLogin.UserId);
        }

        // Claims

        public virtual Task<IList<Claim>> GetClaimsAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            return Task.FromResult<IList<Claim>>(user.Claims.Select(c => new Claim(c.ClaimType, c.ClaimValue)).ToList());
        }

        public virtual Task AddClaimAsync(TUser user, Claim claim)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            _userClaims.Add(new TUserClaim { UserId = user.Id, ClaimType = claim.Type, ClaimValue = claim.Value });
            return Task.FromResult(0);
        }

        public virtual Task RemoveClaimAsync(TUser user, Claim claim)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            foreach (TUserClaim c in user.Claims.Where(uc => uc.ClaimValue == claim.Value && uc.ClaimType == claim.Type).ToList())
            {
                _userClaims.Remove(c);
            }
            return Task.FromResult(0);
        }

        // Roles

        public virtual async Task AddToRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (string.IsNullOrWhiteSpace(roleName)) throw new ArgumentException("Value cannot be null or empty.", nameof(roleName));
            TRole role = await _roles.SingleOrDefaultAsync(r => r.Name.ToUpper() == roleName.ToUpper());
            if (role == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Role {0} does not exist.", roleName));
            }
            _userRoles.Add(new TUserRole { UserId = user.Id, RoleId = role.Id });
        }

        public virtual async Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (string.IsNullOrWhiteSpace(roleName)) throw new ArgumentException("Value cannot be null or empty.", nameof(roleName));
            TRole role = await _roles.SingleOrDefaultAsync(r => r.Name.ToUpper() == roleName.ToUpper());
            if (role != null)
            {
                TKey roleId = role.Id;
                TKey userId = user.Id;
                TUserRole userRole = await _userRoles.FirstOrDefaultAsync(r => roleId.Equals(r.RoleId) && r.UserId.Equals(userId));
                if (userRole != null)
                {
                    _userRoles.Remove(userRole);
                }
            }
        }

        public virtual async Task<IList<string>> GetRolesAsync(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            TKey userId = user.Id;
            var query = from userRole in _userRoles
                        where userRole.UserId.Equals(userId)
                        join role in _roles on userRole.RoleId equals role.Id
                        select role.Name;
            return await query.ToListAsync();
        }

        public virtual async Task<bool> IsInRoleAsync(TUser user, string roleName)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (string.IsNullOrWhiteSpace(roleName)) throw new ArgumentException("Value cannot be null or empty.", nameof(roleName));
            TRole role = await _roles.SingleOrDefaultAsync(r => r.Name.ToUpper() == roleName.ToUpper());
            if (role == null) return false;
            TKey userId = user.Id;
            TKey roleId = role.Id;
            return await _userRoles.AnyAsync(ur => ur.RoleId.Equals(roleId) && ur.UserId.Equals(userId));
        }

        // Simple properties

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash) { Check(user); user.PasswordHash = passwordHash; return Task.FromResult(0); }
        public virtual Task<string> GetPasswordHashAsync(TUser user) { Check(user); return Task.FromResult(user.PasswordHash); }
        public virtual Task<bool> HasPasswordAsync(TUser user) { return Task.FromResult(user.PasswordHash != null); }
        public virtual Task SetSecurityStampAsync(TUser user, string stamp) { Check(user); user.SecurityStamp = stamp; return Task.FromResult(0); }
        public virtual Task<string> GetSecurityStampAsync(TUser user) { Check(user); return Task.FromResult(user.SecurityStamp); }
        public virtual Task SetEmailAsync(TUser user, string email) { Check(user); user.Email = email; return Task.FromResult(0); }
        public virtual Task<string> GetEmailAsync(TUser user) { Check(user); return Task.FromResult(user.Email); }
        public virtual Task<bool> GetEmailConfirmedAsync(TUser user) { Check(user); return Task.FromResult(user.EmailConfirmed); }
        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed) { Check(user); user.EmailConfirmed = confirmed; return Task.FromResult(0); }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            ThrowIfDisposed();
            return _users.Include(u => u.Roles).Include(u => u.Claims).Include(u => u.Logins)
                .FirstOrDefaultAsync(u => u.Email.ToUpper() == email.ToUpper());
        }

        public virtual Task SetPhoneNumberAsync(TUser user, string phoneNumber) { Check(user); user.PhoneNumber = phoneNumber; return Task.FromResult(0); }
        public virtual Task<string> GetPhoneNumberAsync(TUser user) { Check(user); return Task.FromResult(user.PhoneNumber); }
        public virtual Task<bool> GetPhoneNumberConfirmedAsync(TUser user) { Check(user); return Task.FromResult(user.PhoneNumberConfirmed); }
        public virtual Task SetPhoneNumberConfirmedAsync(TUser user, bool confirmed) { Check(user); user.PhoneNumberConfirmed = confirmed; return Task.FromResult(0); }
        public virtual Task SetTwoFactorEnabledAsync(TUser user, bool enabled) { Check(user); user.TwoFactorEnabled = enabled; return Task.FromResult(0); }
        public virtual Task<bool> GetTwoFactorEnabledAsync(TUser user) { Check(user); return Task.FromResult(user.TwoFactorEnabled); }

        public virtual Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user)
        {
            Check(user);
            return Task.FromResult(user.LockoutEndDateUtc.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc))
                : new DateTimeOffset());
        }

        public virtual Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd)
        {
            Check(user);
            user.LockoutEndDateUtc = lockoutEnd == DateTimeOffset.MinValue ? (DateTime?)null : lockoutEnd.UtcDateTime;
            return Task.FromResult(0);
        }

        public virtual Task<int> IncrementAccessFailedCountAsync(TUser user) { Check(user); user.AccessFailedCount++; return Task.FromResult(user.AccessFailedCount); }
        public virtual Task ResetAccessFailedCountAsync(TUser user) { Check(user); user.AccessFailedCount = 0; return Task.FromResult(0); }
        public virtual Task<int> GetAccessFailedCountAsync(TUser user) { Check(user); return Task.FromResult(user.AccessFailedCount); }
        public virtual Task<bool> GetLockoutEnabledAsync(TUser user) { Check(user); return Task.FromResult(user.LockoutEnabled); }
        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled) { Check(user); user.LockoutEnabled = enabled; return Task.FromResult(0); }

        private void Check(TUser user)
        {
            ThrowIfDisposed();
            if (user == null) throw new ArgumentNullException(nameof(user));
        }

        private async Task SaveChanges()
        {
            if (AutoSaveChanges)
            {
                await Context.SaveChangesAsync();
            }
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
            if (DisposeContext && disposing && Context != null)
            {
                Context.Dispose();
            }
            _disposed = true;
            Context = null;
        }
    }

    public class UserStore<TUser> : UserStore<TUser, IdentityRole, string, IdentityUserLogin, IdentityUserRole, IdentityUserClaim>, IUserStore<TUser>
        where TUser : IdentityUser
    {
        public UserStore() : this(new IdentityDbContext())
        {
            DisposeContext = true;
        }

        public UserStore(DbContext context) : base(context)
        {
        }
    }

    public class RoleStore<TRole, TKey, TUserRole> : IQueryableRoleStore<TRole, TKey>
        where TUserRole : IdentityUserRole<TKey>, new()
        where TRole : IdentityRole<TKey, TUserRole>, new()
        where TKey : IEquatable<TKey>
    {
        private readonly DbSet<TRole> _roles;
        private bool _disposed;

        public RoleStore(DbContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            Context = context;
            _roles = context.Set<TRole>();
        }

        public DbContext Context { get; private set; }
        public bool DisposeContext { get; set; }
        public IQueryable<TRole> Roles { get { return _roles; } }

        public Task<TRole> FindByIdAsync(TKey roleId)
        {
            ThrowIfDisposed();
            return _roles.FirstOrDefaultAsync(r => r.Id.Equals(roleId));
        }

        public Task<TRole> FindByNameAsync(string roleName)
        {
            ThrowIfDisposed();
            return _roles.FirstOrDefaultAsync(r => r.Name.ToUpper() == roleName.ToUpper());
        }

        public virtual async Task CreateAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            _roles.Add(role);
            await Context.SaveChangesAsync();
        }

        public virtual async Task DeleteAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            _roles.Remove(role);
            await Context.SaveChangesAsync();
        }

        public virtual async Task UpdateAsync(TRole role)
        {
            ThrowIfDisposed();
            if (role == null) throw new ArgumentNullException(nameof(role));
            if (Context.Entry(role).State == EntityState.Detached)
            {
                _roles.Attach(role);
                Context.Entry(role).State = EntityState.Modified;
            }
            await Context.SaveChangesAsync();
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
            if (DisposeContext && disposing && Context != null)
            {
                Context.Dispose();
            }
            _disposed = true;
            Context = null;
        }
    }

    public class RoleStore<TRole> : RoleStore<TRole, string, IdentityUserRole>, IQueryableRoleStore<TRole, string>
        where TRole : IdentityRole, new()
    {
        public RoleStore() : this(new IdentityDbContext())
        {
            DisposeContext = true;
        }

        public RoleStore(DbContext context) : base(context)
        {
        }
    }
}
