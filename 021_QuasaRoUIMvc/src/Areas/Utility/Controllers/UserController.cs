/*
 * Serves the admin screens for local user accounts: a paged list, editing of email, lockout,
 * approval and roles, and account creation, deletion and password reset. Each action reads and
 * writes through UserManager and RoleManager, then turns the returned ILocalUser into the
 * view-model User via GetUser. The POST Edit applies changes in a fixed order (email and lockout,
 * then approval, then roles) and stops before the next group as soon as ModelState holds errors.
 * When the signed-in user's own account changes, the user is signed in again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Core.Common.Logging;
using User = QuasaRo.UI.Mvc.Areas.Utility.Models.User;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class UserController :LocalUserCatalogController
    {
      
        /// <summary>
        /// The page size of 15 appears both in the query and in ViewBag.PageSize, so both must
        /// change together; for example, page=2 asks the manager for page 2 with 15 items per page,
        /// and the view receives dp.Count as TotalRecords for its pager.
        /// </summary>
        public async Task<ActionResult> Index(int page = 0)
        {
            var dp = await UserManager.GetAllUsersAsync(page, 15);

            ViewBag.TotalRecords = dp.Count;
            ViewBag.PageIndex = page;
            ViewBag.PageSize = 15;

            var vm = new UsersViewModel
            {
                Users = dp.Items.Select(GetUser).ToList()
            };
            return View(vm);
        }

        /// <summary>
        /// Maps a stored user to the view model, used by Index, both Edit actions and Delete;
        /// RoleIds comes from GetRoleIds and is the baseline that the role diff in the POST Edit
        /// compares against.
        /// </summary>
        private User GetUser(Web.Security.ILocalUser mu)
        {
            return new User
            {
                Id = mu.Id,
                Username = mu.UserName,
                Email = mu.Email,
                RoleIds =mu.GetRoleIds(),
                IsLockedOut = mu.IsLockedOut,
                IsApproved = mu.IsApproved,
                Logins = mu.Logins
            };
        }

        public async Task<ActionResult> Edit(string id)
        {
 
            var mu = await UserManager.GetUserByIdAsync(id);
            if (mu == null)
            {
                return HttpNotFound();
            }
            var user = GetUser(mu);
            var model = new UserViewModel
            {
              User = user  
            };

            // Fills AvailableGroups with every role so the view can offer role choices.
            await PopulateUserViewModel(model);
            return View(model);
        }

        private async Task PopulateUserViewModel(UserViewModel model)
        {
            model.AvailableGroups = (await RoleManager.GetAllRolesAsync()).ToArray();
        }

        public ActionResult ToggleRegisterUser()
        {
            // The new value is the negation of the setting read from DbApplicationSettingsHelper,
            // so each call flips it relative to that stored setting rather than to
            // LocalSecurityManager's own value.
            LocalSecurityManager.EnableRegisterUser = !DbApplicationSettingsHelper.EnableRegisterUser;
            return RedirectToAction("index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Edit(UserViewModel model)
        {
            // These flags are read only in the finally block; refreshUser is set after any
            // successful write, and isCurrentUser when the edited account matches the signed-in
            // user name.
            var refreshUser = false;
            var isCurrentUser = false;
            ActionResult  res;
            try
            {


                // Done before validation so that every View(model) return below, including the
                // error paths, has the role list to render.
                await PopulateUserViewModel(model);
                 

                if (ModelState.IsValid)
                {
                    var db = await UserManager.GetUserByIdAsync(model.User.Id);
                    if (db == null)
                    {
                        // This exception is not caught here; the finally block still runs and the
                        // exception then leaves the action.
                        throw new ApplicationException("User with Id " + model.User.Id +
                                                  " was not found");
                    }
                    
                    //update the user shown in the right panel
                    if (db.UserName == User.Identity.Name)
                        isCurrentUser = true;
                    // A snapshot of the stored state; each group below writes only fields whose
                    // posted value differs from this snapshot.
                    var user = GetUser(db);
                    // The static Equals also handles a null on either side, so clearing or setting
                    // an empty email still counts as a change.
                    if (!Equals(model.User.Email, user.Email))
                    {
                        var r = await UserManager.ChangeEmailAsync(user.Id, model.User.Email);
                        if (!r.Succeeded)
                        {
                            foreach (var error in r.Errors)
                            {
                                ModelState.AddModelError("User.Email", error);
                            }
                        }
                        else refreshUser = true;
                    }


                    if (model.User.IsLockedOut != user.IsLockedOut)
                    {
                        try
                        {
                            var r = await UserManager.SetLockedOutAsync(user.Id, model.User.IsLockedOut);
                            if (!r.Succeeded)
                            {
                                foreach (var error in r.Errors)
                                {
                                    ModelState.AddModelError("User.IsLockedOut", error);
                                }
                            }
                            else refreshUser = true;
                        }
                        catch (Exception ex)
                        {
                            ModelState.AddModelError("User.IsLockedOut", ex.Message);
                            Log.Warn("Cannot update IsLockedOut for user " + user.Id,ex);
                          }
                    }

                    // Stops before approval and roles once any error is recorded, but changes that
                    // already succeeded stay stored, and the finally block may still re-sign the
                    // user.
                    if (!ModelState.IsValid)
                    {
                        return View(model);
                    }

                    if (model.User.IsApproved != user.IsApproved)
                    {
                        try
                        {
                            var r = await UserManager.SetIsApprovedAsync(user.Id, model.User.IsApproved);
                            if (!r.Succeeded)
                            {
                                foreach (var error in r.Errors)
                                {
                                    ModelState.AddModelError("User.IsApproved", error);
                                }
                            }
                            else refreshUser = true;
                        }
                        catch (Exception ex)
                        {
                            ModelState.AddModelError("User.IsApproved", ex.Message);
                            Log.Warn("Cannot update IsApproved for user "+user.Id,ex);
                         }
                    }

                    if (!ModelState.IsValid)
                    {
                        return View(model);
                    }
                    try
                    {
                        // Diff example: stored {A,B}, posted {B,C}: A goes to rolesToDelete, B is
                        // removed from newRoles, leaving {C} to add. A null posted list removes
                        // every role. Remove drops only the first match, so a duplicated posted id
                        // stays in newRoles.
                        var newRoles = new List<string>();
                        if (model.User.RoleIds != null) { 
                            newRoles.AddRange(model.User.RoleIds);
                        }
                        var rolesToDelete = new List<string>();
                        foreach (var r in user.RoleIds)
                        {
                            if (newRoles.Contains(r)) newRoles.Remove(r);
                            else rolesToDelete.Add(r);
                        }
                        if (rolesToDelete.Count > 0)
                        {
                            // Removal runs before addition; if it throws, additions are skipped
                            // and the message is shown under User.RoleIds.
                            await RoleManager.RemoveUserFromRolesAsync(user.Id, rolesToDelete.ToArray());
                            refreshUser = true;
                        }
                        if (newRoles.Count > 0)
                        {
                            await RoleManager.AddUserToRolesAsync(user.Id, newRoles.ToArray());
                            refreshUser = true;

                        }
                    }
                    catch (Exception ex)
                    {
                        ModelState.AddModelError("User.RoleIds", ex.Message);
                         
                    }


                    if (!ModelState.IsValid)
                    {
                        return View(model);
                    }

                    // All groups succeeded, so control goes back to the list.
                    return RedirectToAction("index");
                }

                // Reached only when model binding left ModelState invalid; nothing was written.
                res= View(model);

            }
            finally
            {
                // Runs on every exit, including the early View returns and exceptions, so a user
                // who changed their own email, flags or roles gets a session that reflects the new
                // data.
                if (refreshUser && isCurrentUser)
                    await LocalSecurityManager.ReSignInCurrentUserAsync(HttpContext);
            }
            return res;
        }
        public ActionResult Create()
        {
            // The form starts with the new account marked approved.
            var vm = new CreateUserViewModel
            {
                IsApproved = true
            };
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Create(CreateUserViewModel model)
        {

            // Exact string comparison; a mismatch makes ModelState invalid, so creation is
            // skipped.
            if (model.Password != model.RepeatPassword)
            {
                ModelState.AddModelError("RepeatPassword", "Passwords does not match");
            }

            if (ModelState.IsValid)
            {
                var r= await UserManager.CreateUserAsync(model.Username, model.Password, model.Email, model.IsApproved);
                if (!r.Succeeded)
                {
                    foreach (var error in r.Errors)
                    {
                        // The empty key shows these messages as model-level errors rather than
                        // next to a field.
                        ModelState.AddModelError("", error);
                    }

                }
                else
                {
                    // Goes straight to Edit for the new account, where its roles can be assigned.
                    return RedirectToAction("Edit", new {id=r.User.Id});
                }
            }
            return View(model);
        }


        public async Task<ActionResult> Delete(string id)
        {
            var mu = await UserManager.GetUserByIdAsync(id);
            if (mu == null)
            {
                return HttpNotFound();
            }
            var user = GetUser(mu);

            var model = new UserViewModel
            {
                User=user
                 
            };
            // Same role list as PopulateUserViewModel, so the confirmation view can render the
            // user's groups.
            model.AvailableGroups = (await RoleManager.GetAllRolesAsync()).ToArray();
            return View(model);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Delete(string userId, bool confirmDelete)
        {
            // When confirmDelete is false, nothing is deleted and the action just returns to the
            // list.
            if (confirmDelete)
            {
                if (!await UserManager.DeleteUserAsync(userId))
                {
                    // A failed delete is only logged; the admin is redirected to the list either
                    // way.
                    Log.Warn("Unable to delete user " + userId);
                }
            }
            return RedirectToAction("Index");
        }

        public async Task<ActionResult> ChangePassword(string id)
        {

            var user = await UserManager.GetUserByIdAsync(id);

            if (user == null)
            {
                return HttpNotFound();
            }

            var model = new ChangePasswordViewModel
            {
                UserId = user.Id,
                UserName = user.UserName
            };
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ChangePassword(ChangePasswordViewModel model)
        {

            var user = await UserManager.GetUserByIdAsync(model.UserId);

            if (user == null)
            {
                return HttpNotFound();
            }

            // Taken from the store rather than the posted form, so the redisplayed name is always
            // the stored one.
            model.UserName = user.UserName;

            if (model.Password != model.RepeatPassword)
            {
                ModelState.AddModelError("RepeatPassword", "Passwords does not match");
            }


            if (ModelState.IsValid)
            {
                try
                {
                    // The new password is set directly for the user, without checking the old one.
                    var r = await UserManager.SetPasswordAsync(model.UserId, model.Password);
                    if (r.Succeeded)
                    {
                        // Success returns the same view with a message instead of redirecting, so
                        // the form is shown again.
                        model.Message = "Password was changed";
                    }
                    else
                    {
                        foreach (var error in r.Errors)
                        {
                            ModelState.AddModelError("Password", error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the manager is shown under the Password field instead of
                    // leaving the action.
                    ModelState.AddModelError("Password", ex.Message);
                }
            }


            return View(model);
        }
    }

    /// <summary>
    /// Abstract base with no members of its own; its MvcAuthorize attribute names
    /// GlobalRoles.Administrator.
    /// </summary>
    [MvcAuthorize(GlobalRoles.Administrator)]
    public abstract class UtilityController : QuasaRo.UI.Mvc.Controllers.ControllerBase
    {

    }
}
