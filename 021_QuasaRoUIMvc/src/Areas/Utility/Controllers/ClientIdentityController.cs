/*
 * Admin screens to list, create, edit, delete and test client identities. Each client can have a
 * global role entry keyed by the client id and the client claim type. Client data goes through
 * ClientIdentityService, but the administrator flag lives only in GlobalRoleIdentityService
 * entries. Views therefore read both, and Create and Edit write the client first and the role
 * entry second. POST actions check the antiforgery token and redirect after saving, or show the
 * form again when the model state is invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Areas.Utility.Models;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class ClientIdentityController : UtilityController
    {
        /// <summary>
        /// Claim type stamped on, and used to filter, every global role entry this controller reads
        /// or writes for a client.
        /// </summary>
        private const string ClientIdentityClaimType = ClientIdentity.ClientIdentityClaimType;

        public ActionResult Index()
        {
            // The list starts empty, so the view gets an empty collection rather than null when no
            // clients exist.
            var clientIdentitites = new List<ClientIdentityViewModel>();
            var dbClients = ClientIdentityService.GetAll();
            if (dbClients.Any())
            {
                clientIdentitites.AddRange(dbClients.Select(c => new ClientIdentityViewModel(c)));
            }

            // Role entries are fetched once with a default query and matched to each client in
            // memory below, instead of one lookup per client.
            var globalRoleIdentities = GlobalRoleIdentityService.Find(new GlobalRoleIdentityQuery());

            clientIdentitites.ForEach(c =>
            {
                // A client counts as a global admin when any role entry has its id as the claim
                // value, the client claim type and the Admin bit set.
                c.IsGlobalAdmin = globalRoleIdentities.Any(r => r.ClaimValue == c.Id && r.ClaimType == ClientIdentityClaimType && (r.Roles & GlobalRoles.Administrator) == GlobalRoles.Administrator);
            });


            var model = new ClientIdentitiesViewModel()
            {
                ClientIdentities = clientIdentitites
            };
            return View(model);
        }

        public ActionResult Create()
        {
            var clientIdentity = new ClientIdentityViewModel();
            return View(clientIdentity);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(ClientIdentityViewModel model)
        {
            if (ModelState.IsValid)
            {
                // The client is stored before its role entry. A role entry is written only when
                // the admin box is ticked, so unticked new clients get none.
                ClientIdentityService.Create(model.ToClientIdentity());

                if (model.IsGlobalAdmin)
                {
                    GlobalRoleIdentityService.Store(new GlobalRoleIdentity()
                    {
                        ClaimValue = model.Id,
                        ClaimType = ClientIdentityClaimType,
                        Roles = GlobalRoles.Administrator
                    });
                }

                return RedirectToAction("index");
            }

            return View(model);
        }

        public ActionResult Edit(string id)
        {
            var dbClient = ClientIdentityService.GetClient(id);

            if (dbClient == null)
            {
                return HttpNotFound();
            }


            // This lookup filters by the client claim type, as the POST action does.
            // SingleOrDefault throws if more than one entry matches.
            var role =
                GlobalRoleIdentityService.Find(new GlobalRoleIdentityQuery()
                {
                    Filter =
                    {
                        ClaimValue = id,
                        ClaimType = ClientIdentityClaimType
                    }
                }).SingleOrDefault();


            var model = new EditClientIdentityViewModel(dbClient);
            // With no role entry, the flag keeps whatever the view model constructor set.
            if (role != null)
            {
                model.IsGlobalAdmin = (role.Roles & GlobalRoles.Administrator) == GlobalRoles.Administrator;
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditClientIdentityViewModel model)
        {
            var dbClient = ClientIdentityService.GetClient(model.Id);

            if (dbClient == null)
            {
                return HttpNotFound();
            }

            if (ModelState.IsValid)
            {
                // Only these four fields are copied from the form onto the reloaded client, so
                // other stored values such as the password are kept.
                dbClient.AllowImpersonate = model.AllowImpersonate;
                dbClient.ApplicationName = model.ApplicationName;
                dbClient.Author = model.Author;
                dbClient.RedirectUrl = model.RedirectUrl;

                ClientIdentityService.Update(dbClient);

                // Read after the client update, with the same id and claim type filter as the GET.
                var role =
                    GlobalRoleIdentityService.Find(new GlobalRoleIdentityQuery()
                    {
                        Filter =
                        {
                            ClaimType = ClientIdentityClaimType,
                            ClaimValue = model.Id
                        }
                    }).SingleOrDefault();


                // Decides whether a role entry must be written. The entry is set to null when
                // nothing changes, created when missing, or has only the Administrator bit added
                // or removed, and other role bits stay as they were. Example: ticking the box with
                // no entry creates one holding just Administrator. Unticking it with an entry
                // holding Administrator clears that bit and stores the entry, even if no bits
                // remain.
                if (model.IsGlobalAdmin)
                {
                    if (role != null && (role.Roles & GlobalRoles.Administrator) == GlobalRoles.Administrator)
                    {
                        //no change
                        role = null;
                    }
                    else
                    {
                        if (role == null)
                        {
                            role = new GlobalRoleIdentity()
                            {
                                ClaimType = ClientIdentityClaimType,
                                ClaimValue = model.Id,
                            };
                        }

                        role.Roles |= GlobalRoles.Administrator;
                    }
                }
                else if (role != null)
                {
                    // An existing entry without the admin bit is also stored, with its bits
                    // unchanged.
                    role.Roles &= ~GlobalRoles.Administrator;
                }

                if (role != null)
                {
                    GlobalRoleIdentityService.Store(role);
                }

                return RedirectToAction("Index");
            }

            return View(model);
        }

        public ActionResult ChangePassword(string id)
        {
            var dbClient = ClientIdentityService.GetClient(id);
            if (dbClient == null)
            {
                return HttpNotFound();
            }

            var model = new ClientIdentityChangePasswordViewModel()
            {
                Id = id
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChangePassword(ClientIdentityChangePasswordViewModel model)
        {
            if (!ModelState.IsValid)
                return View(model);

            // Checked only after the other validation passes. string.Equals compares ordinally, so
            // case must match, and two nulls count as equal.
            if (!string.Equals(model.Secret, model.SecretRepeat))
            {
                ModelState.AddModelError("SecretRepeat", "Passwords do not match");
                return View(model);
            }

            // The client is looked up after the match check, so a mismatch on an unknown id shows
            // the form error instead of a 404.
            var dbClient = ClientIdentityService.GetClient(model.Id);

            if (dbClient == null)
            {
                return HttpNotFound();
            }

            dbClient.Password = model.Secret;
            ClientIdentityService.Update(dbClient);

            // Returns to the same client's Edit page rather than the list.
            return RedirectToAction("Edit", new { id = model.Id });
        }


        public ActionResult Delete(string id)
        {
            var dbClient = ClientIdentityService.GetClient(id);

            if (dbClient == null)
            {
                return HttpNotFound();
            }

            var model = new ClientIdentityViewModel(dbClient);

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(ClientIdentityViewModel model)
        {
            // Deletes by the posted id alone; the rest of the model is not read.
            ClientIdentityService.Delete(model.Id);

            return RedirectToAction("index");
        }

        public ActionResult TestPassword(string id)
        {
            // The form only carries the id; the user enters the secret.
            var model = new ClientIdentityViewModel()
            {
                Id = id
            };
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult TestPassword(ClientIdentityViewModel model)
        {
            // A null result is treated as a wrong secret. Either way the same view is shown again,
            // with an error on Secret or a success message.
            var clientIdentity = ClientIdentityService.LookupIdentity(model.Id, model.Secret);
            if (clientIdentity == null)
            {
                ModelState.AddModelError("Secret", "Password does not match");
            }
            else
            {
                ViewBag.Message = "Password validated successfully";
            }

            return View(model);
        }
    }
}
