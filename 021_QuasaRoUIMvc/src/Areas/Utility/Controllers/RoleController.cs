/*
 * Lists, creates and deletes roles through RoleManager, which the base controller supplies. Index
 * reads every role, maps each one to a Role view model and pages the list in memory. Create and
 * Delete each pair a GET action that builds the form model with a POST action protected by an
 * anti-forgery token. After a role is created or deleted, the change is announced through
 * CacheEventHub, and the POST action then redirects to Index.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.UI.Mvc.Areas.Utility.Models;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class RoleController : LocalUserCatalogController
    {
        public async Task<ActionResult> Index(int page = 0, int pageSize = 15)
        {
            // The full role list is fetched and materialized first, so the page and the total
            // count both come from the same snapshot.
            var roles = (await RoleManager.GetAllRolesAsync()).Select(r => new Role
            {
                Id = r.Id,
                Name = r.Name
            }).ToList();
            // Pages are zero-based: page 2 with pageSize 15 skips 30 roles and takes up to 15. A
            // page past the end gives an empty list while TotalRecords still counts every role.
            var pageOfRoles = roles.Skip(page * pageSize).Take(pageSize).ToList();
            var model = new RolesViewModel
            {
                Roles = pageOfRoles,
                TotalRecords = roles.Count,
                Page = page,
                PageSize = pageSize
            };
            return View(model);
        }

        public ActionResult Create()
        {
            var model = new RoleViewModel();
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(RoleViewModel model)
        {
            if (ModelState.IsValid)
            {
                await RoleManager.CreateRoleAsync(model.Role.Name);
                // The event is raised only after CreateRoleAsync has completed, and it carries the
                // role name.
                CacheEventHub.Instance.Notify(this, CacheEventType.LocalRoleCreated, model.Role.Name);
                return RedirectToAction("Index");
            }
            // When validation fails, the same view is shown again with the posted values.
            return View(model);
        }

        public async Task<ActionResult> Delete(string id)
        {
            var role = await RoleManager.GetRoleAsync(id);
            var members = await RoleManager.GetMembersInRoleAsync(id);
            var model = new DeleteRoleModel
            {
                Role = role,
                Members = members
            };
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public async Task<ActionResult> Delete(string id, bool confirmDelete)
        {
            // When confirmDelete is false, nothing is deleted and the action still redirects to
            // Index.
            if (confirmDelete)
            {
                await RoleManager.DeleteRoleAsync(id);
                // Unlike creation, the delete event carries the role id rather than the name.
                CacheEventHub.Instance.Notify(this, CacheEventType.LocalRoleDeleted, id);
            }
            return RedirectToAction("Index");
        }
    }
}
