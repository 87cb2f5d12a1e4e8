/*
 * Manages consent users: querying, reading, creating, updating and deleting them through the
 * consent-user repository, plus login-link and invite e-mail handling. Most members first require
 * the AgreementsUser role. Deletion and the delete-status check require Administrator, while the
 * login-link, auth-token and logged-in calls have no role check. An update that changes the e-mail
 * address resets the auth token expiry and the e-mail status, then triggers the consent user
 * e-mail job. The login-link and logged-in calls write a description into the request's operation
 * context before doing their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Services;
using IServiceFactory = QuasaRo.Common.Services.IServiceFactory;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Lib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.Service
{
    internal class ConsentUserService : ConsentServiceBase, IInnerConsentUserService
    {
        public ConsentUserService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual async Task<ODataResponse<ConsentUser>> Query(ODataUriParser parser)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
            // Count starts at 0, and Value is left unassigned when the query returns nothing.
            ODataResponse<ConsentUser> response = new()
            {
                Count = 0
            };
            var dbConsentUsers = await ConsentUserRepository.QueryAsync(parser);
            if (dbConsentUsers.Value.Any())
            {
                response.Value = dbConsentUsers.Value.Select(d => d.ToConsentUser()).ToList();
                // Count is taken from the returned items, so it equals the size of this result.
                response.Count = dbConsentUsers.Value.Count;
            }
            return response;
        }

        public virtual async Task<ConsentUser> GetAsync(int id)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
            var item = await ConsentUserRepository.GetByIdAsync(id);
            // Returns null when no consent user has this id.
            return item?.ToConsentUser();
        }

        public virtual async Task<ConsentUser> CreateAsync(ConsentUser consentUser)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            var item = new Common.DbEntities.DbConsentUser(consentUser);
            // The entity built from the input is handed to the repository, and that same instance
            // is mapped back for the result.
            await ConsentUserRepository.CreateAsync(item);

            return item.ToConsentUser();
        }

        public virtual async Task DeleteAsync(int id)
        {
            // Deletion needs Administrator, stricter than the AgreementsUser role used for create
            // and update.
            ThrowUnlessRole(GlobalRoles.Administrator, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            await ConsentUserRepository.DeleteAsync(id);
        }

        public virtual async Task<IList<ConsentUser>> ListAsync()
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
            return (await ConsentUserRepository.GetAllAsync()).Select(c => c.ToConsentUser()).ToList();
        }

        public virtual async Task<ConsentUser> UpdateAsync(ConsentUser consentUser)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            bool emailChanged = false;

            // The delegate returns whether any field changed; emailChanged is captured and set
            // inside it, and is read only after the awaited update.
            await ConsentUserRepository.UpdateAsync(consentUser.Id, db =>
            {
                var updated = false;
                if (db.FirstName != consentUser.FirstName)
                {
                    db.FirstName = consentUser.FirstName;
                    updated = true;
                }
                if (db.LastName != consentUser.LastName)
                {
                    db.LastName = consentUser.LastName;
                    updated = true;
                }
                if (db.Email != consentUser.Email)
                {
                    db.Email = consentUser.Email;
                    // Only an address change touches the token expiry and the e-mail status; name
                    // and comment edits leave both as they are.
                    db.AuthTokenExpires = DateTimeOffset.MinValue;
                    db.UpdateInfo(i => i.ResetEmailStatus());
                    emailChanged = true;
                    updated = true;
                }
                if (db.Comment != consentUser.Comment)
                {
                    db.Comment = consentUser.Comment;
                    updated = true;
                }
                return updated;
            });

            // Re-read after the update so that the result reflects what was stored rather than the
            // input.
            var item = await ConsentUserRepository.GetByIdAsync(consentUser.Id);

            if (emailChanged)
            {
                // The job is triggered only after the awaited update, so it starts once the new
                // address is stored.
                IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ConsentUserEmailJob");
            }

            return item.ToConsentUser();
        }

        public virtual async Task<bool> SendLoginLinkAsync(string email, string authUrl)
        {
            // No role check applies; an unknown address returns false without sending anything.
            var dbCu = await ConsentUserRepository.GetByEmailAsync(email);
            if (dbCu == null)
                return false;

            OwinContextObject.Update<RequestOperationContext>(c =>
            {
                c.Description = "Login Link requested";
            });

            var emailService = QuasaRoHostUtil.Services.GetRequiredService<IEmailService>();
            // The helper is built for each call from the application cache, the settings helper,
            // the e-mail service resolved from the host's service provider, and the consent-user
            // repository.
            var consentEmailHelper = new Jobs.ConsentEmailHelper(ApplicationInstance, DbApplicationSettingsHelper, emailService, ConsentUserRepository);

            var result = await consentEmailHelper.SendMailAsync(dbCu, ConsentAgreementMailTemplateTypes.ConsentUserLoginLink);
            // Only the send result's Success flag is returned.
            return result.Success;
        }

        public virtual async Task<ConsentUser> GetByAuthTokenAsync(string authToken)
        {
            // No role check applies; returns null when no consent user has this token.
            var cu = await ConsentUserRepository.GetByAuthTokenAsync(authToken);
            return cu?.ToConsentUser();
        }

        public virtual async Task UserLoggedInAsync(int userId)
        {
            OwinContextObject.Update<RequestOperationContext>(c =>
            {
                c.Description = "Consent user logged in";
            });

            // The login is recorded in the stored user's info; no role check applies to this call.
            await ConsentUserRepository.UpdateAsync(userId, user => user.UpdateInfo(i => i.UserLoggedIn()));
        }

        public virtual Task<SendResult> ValidateSendInviteEmail(Common.DbEntities.DbConsentUser consentUser, bool force)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            // The checks run in order, so a missing e-mail outranks a recent invite; e.g. an empty
            // address with force false still yields NoContactEmailFoundInConsentUser.
            if (string.IsNullOrWhiteSpace(consentUser.Email))
                return Task.FromResult(SendResult.NoContactEmailFoundInConsentUser);
            // An invite whose link is still valid is only sent again when forced.
            if (!force && consentUser.InvitationEmailValidTime() > TimeSpan.Zero)
                return Task.FromResult(SendResult.EmailInviteHasBeenSentBefore);
            // Nothing is sent here; the user is only classified, and the result is wrapped
            // synchronously in a completed task.
            return Task.FromResult(SendResult.Ok);
        }

        public virtual async Task<SendResponse> SendInviteEmail(Common.DbEntities.DbConsentUser consentUser)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            // A job instance is created for each call and disposed when the send finishes; the
            // user's info string is parsed and passed along with false.
            using (var emailJob = new Jobs.ConsentUserEmailJob())
            {
                return await emailJob.SendInviteEmailAsync(consentUser, ConsentUserInfo.Parse(consentUser.Info), false);
            }
        }

        public virtual async Task<bool> IsDeleteCompleteAsync(int consentUserId)
        {
            ThrowUnlessRole(GlobalRoles.Administrator, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

            // Administrator only, matching DeleteAsync.
            return await ConsentUserRepository.IsDeleteCompleteAsync(consentUserId);
        }
    }
}
