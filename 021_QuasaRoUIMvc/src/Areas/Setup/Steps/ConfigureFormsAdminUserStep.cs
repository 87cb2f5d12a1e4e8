/*
 * Creates the first forms-authentication user from the setup form and grants it global
 * administrator rights. The step is needed only when the selected forms membership provider is the
 * SQL or the default provider. It collects field errors in the controller's ModelState, then calls
 * the configured Membership provider and turns each failure status into a field error. On success
 * the new user's identity descriptor is passed to MakeUserGlobalAdmin.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using QuasaRo.Web;
using System;
using System.Web.Mvc;
using System.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class ConfigureFormsAdminUserStep : ConfigureFormsAuthBaseStep
    {
        public override bool IsNeeded()
        {
            return this.IsSqlMembershipActive() || this.IsDefaultMembershipActive();
        }

        public override void PerformStep(Controller controller, SetupModel model)
        {
            // Only a null Username skips the whole step, with no error, so the form can be posted
            // without creating a user.
            if (model.Username != null)
            {
                // The password checks are chained: a mismatch with RepeatPassword is reported only
                // when a password was given.
                if (String.IsNullOrEmpty(model.Password))
                {
                    controller.ModelState.AddModelError("Password", "Password is required");
                }
                else if (!Equals(model.Password, model.RepeatPassword))
                {
                    controller.ModelState.AddModelError("RepeatPassword", "Passwords do not match");
                }

                if (String.IsNullOrEmpty(model.Email))
                {
                    controller.ModelState.AddModelError("Email","Email is required");
                }

                // All field errors are gathered before this check, so the user sees every missing
                // field at once. No account is created while ModelState holds any error, including
                // errors added before this step ran.
                if (!controller.ModelState.IsValid)
                {
                    return;
                }

                try
                {
                    MembershipCreateStatus createStatus;
                    // The question and answer are passed as null, the account is created approved,
                    // and no provider key is supplied.
                    var createUser = Membership.Provider.CreateUser(model.Username, model.Password,
                        model.Email, null, null, true, null, out createStatus);

                    switch (createStatus)
                    {
                        case MembershipCreateStatus.Success:
                            if (!controller.ModelState.IsValid)
                            {
                                return;
                            }

                            // The descriptor is built from the provider and the created user and
                            // then handed to MakeUserGlobalAdmin.
                            var identityService = new MembershipIdentityService();
                            var descriptor = identityService.GetDescriptor(Membership.Provider, createUser);
                            this.MakeUserGlobalAdmin(descriptor);
                            break;
                        case MembershipCreateStatus.InvalidUserName:
                            controller.ModelState.AddModelError("Username", "The username is invalid.");
                            break;
                        case MembershipCreateStatus.InvalidPassword:
                            controller.ModelState.AddModelError("Password", "The password is invalid.");
                            break;
                        case MembershipCreateStatus.InvalidEmail:
                            controller.ModelState.AddModelError("Email", "The email is invalid.");
                            break;
                        case MembershipCreateStatus.DuplicateUserName:
                            controller.ModelState.AddModelError("Username", "There already exists a user with that username.");
                            break;
                        case MembershipCreateStatus.DuplicateEmail:
                            controller.ModelState.AddModelError("Email", "There already exists a user with that email.");
                            break;
                        // Any other status is thrown here and caught just below, so it appears as
                        // a "user" model error such as "Failed to create user: Create user failed
                        // ProviderError".
                        default:
                            throw new Exception("Create user failed " + createStatus);
                    }
                }
                catch (Exception ex)
                {
                    controller.ModelState.AddModelError("user", "Failed to create user: " + ex.Message);
                }
            }
        }
    }

}
