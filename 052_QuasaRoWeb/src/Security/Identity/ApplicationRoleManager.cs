/*
 * Adapts the Identity role manager to the application's ILocalRoleManager interface. It works with
 * role ids on the outside and role names on the inside, and turns failed IdentityResults into a
 * QuasaRoException carrying the errors joined by Csv. Create builds one per OWIN context from that
 * context's ApplicationDbContext and attaches the context's ApplicationUserManager. The membership
 * methods need that user manager, and an instance built through the public constructor has none.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using System.Linq;

namespace QuasaRo.Web.Security.Identity
{
    // Configure the application role manager used in this application. RoleManager is defined in the ASP.NET Identity core assembly
    public class ApplicationRoleManager : RoleManager<IdentityRole>, ILocalRoleManager
    {
        public static ApplicationRoleManager Create(IdentityFactoryOptions<ApplicationRoleManager> options, IOwinContext context)
        {
            var manager = new ApplicationRoleManager(new RoleStore<IdentityRole>(context.Get<ApplicationDbContext>()));
            var userManager = context.Get<ApplicationUserManager>();
            manager.UserManager = userManager;
            return manager;
        }

        /// <summary>
        /// Set only by Create; it stays null when the class is built directly.
        /// </summary>
        public ApplicationUserManager UserManager { get; private set; }

        public ApplicationRoleManager(IRoleStore<IdentityRole, string> store) : base(store)
        {
        }

        public async Task<IList<ILocalRole>> GetAllRolesAsync()
        {
            return (await Roles.ToListAsync())
                .Select(r => new LocalRole(r.Id, r.Name))
                .ToList<ILocalRole>();
        }

        public async Task RemoveUserFromRolesAsync(string userId, string[] roleIds)
        {
            // Roles are handled one at a time in array order, and a failure throws at that role.
            // For ids [a, b, c] failing at b, a is already removed and c is left untouched.
            foreach (string roleId in roleIds)
            {
                // Each id is resolved to a name because the user manager's role methods take role
                // names.
                ILocalRole role = await GetRoleAsync(roleId);
                IdentityResult result = await UserManager.RemoveFromRoleAsync(userId, role.Name);
                if (!result.Succeeded)
                {
                    throw new QuasaRoException(result.Errors.Csv());
                }
            }
        }

        public async Task AddUserToRolesAsync(string userId, string[] roleIds)
        {
            // Has the same ordering and partial-failure behaviour as removal: roles before a
            // failing one are already added.
            foreach (string roleId in roleIds)
            {
                ILocalRole role = await GetRoleAsync(roleId);
                IdentityResult result = await UserManager.AddToRoleAsync(userId, role.Name);
                if (!result.Succeeded)
                {
                    throw new QuasaRoException(result.Errors.Csv());
                }
            }
        }

        public async Task CreateRoleAsync(string name)
        {
            IdentityRole role = new IdentityRole(name);
            // CreateAsync reports validation failures such as a duplicate name through the result,
            // so the result is checked here.
            IdentityResult result = await CreateAsync(role);
            if (!result.Succeeded)
            {
                throw new QuasaRoException(result.Errors.Csv());
            }
        }

        public async Task DeleteRoleAsync(string roleId)
        {
            IdentityRole role = await FindByIdAsync(roleId);
            await DeleteAsync(role);
        }

        public async Task<ILocalRole> GetRoleAsync(string roleId)
        {
            // For an unknown id FindByIdAsync yields null, and reading role.Id then throws a
            // NullReferenceException.
            var role = await FindByIdAsync(roleId);
            return new LocalRole(role.Id, role.Name);
        }

        public Task<string[]> GetMembersInRoleAsync(string roleId)
        {
            return Task.FromResult(default(string[]));
        }
    }
}
