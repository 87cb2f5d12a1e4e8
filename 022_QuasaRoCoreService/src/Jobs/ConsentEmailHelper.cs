/*
 * Sends a consent email of a given template type to one consent user and keeps the user's access
 * token and info in step with the outcome. Before sending, it issues a fresh token valid for the
 * configured number of hours, at least 3, and builds the login link from the public site URL and
 * that token. On success it records which kind of mail was sent. On any failure it restores the
 * previous token and expiry and records the failure message.
 */
using System;
using System.Threading.Tasks;

using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Mail;

namespace QuasaRo.Core.Service.Jobs
{
    public class ConsentEmailHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConsentEmailHelper));
        private readonly IApplicationInstanceCache _applicationInstanceCache;
        private readonly IDbApplicationSettingsHelper _dbApplicationSettingsHelper;
        private readonly IEmailService _emailService;
        private readonly IConsentUserRepository _consentUserRepository;
        /// <summary>
        /// Read from the cache once in the constructor rather than on every send.
        /// </summary>
        private readonly ConsentAgreementSettings _consentAgreementSettings;

        public ConsentEmailHelper(
            IApplicationInstanceCache applicationInstanceCache,
            IDbApplicationSettingsHelper dbApplicationSettingsHelper,
            IEmailService emailService,
            IConsentUserRepository consentUserRepository)
        {
            _applicationInstanceCache = applicationInstanceCache;
            _dbApplicationSettingsHelper = dbApplicationSettingsHelper;
            _emailService = emailService;
            _consentUserRepository = consentUserRepository;
            _consentAgreementSettings = _applicationInstanceCache.ConsentAgreementSettings;
        }

        public async Task<SendResponse> SendMailAsync(
            DbConsentUser dbUser,
            ConsentAgreementMailTemplateTypes templateType)
        {
            SendResponse result;
            ConsentAgreementMailTemplate mailTemplate = _applicationInstanceCache.GetConsentAgreementMailTemplate(templateType);
            // Enforces a floor of 3 hours: a setting of 1 gives 3, and a setting of 48 gives 48.
            int loginLinkValidHours = Math.Max(3, _consentAgreementSettings.LoginLinkValidHours);

            // The current token and expiry are kept so the failure path can put them back after
            // the new token has already been stored.
            string oldAuthToken = dbUser.AuthToken;
            DateTimeOffset? oldAuthTokenExpires = dbUser.AuthTokenExpires;
            // From here on dbUser refers to the returned entity carrying the new token, which the
            // link and the recipient fields below use.
            dbUser = await _consentUserRepository.GenerateNewAccessTokenAsync(dbUser.Id, DateTimeOffset.UtcNow.AddHours(loginLinkValidHours));

            var publicSiteUri = new Uri(_dbApplicationSettingsHelper.InstanceSettings.PublicSiteUrl, UriKind.Absolute);
            string consentUrl = $"{publicSiteUri}/consent/auth/{dbUser.AuthToken}";
            var message = new EmailMessage
                          {
                              To = new EmailAddress(dbUser.Email, dbUser.FirstName + " " + dbUser.LastName),
                              Template = new SendGridTemplate //Should perhaps not be linked to SendGridTemplate
                              {
                                  Subject = mailTemplate.Subject,
                                  Heading = mailTemplate.Subject,
                                  MessageText = mailTemplate.Body,
                                  ButtonLink = consentUrl,
                                  ButtonText = mailTemplate.ButtonText
                              }
                          };
            Log.Debug($"Sending consent email to {dbUser.Email}. Type: {templateType}");

            try
            {
                // A fixed marker substring in the email address or in the comment forces the
                // failure path without calling the mail service; a null comment counts as having
                // no marker.
                if (dbUser.Email.Contains("+sendfail53bx9t2") || (dbUser.Comment?.Contains("+sendfail53bx9t2") ?? false))
                {
                    throw new QuasaRoCoreException("Simulating Email send failure");
                }

                result = await _emailService.SendAsync(message);
                // A response with Success false skips this block and falls through, without any
                // exception, to the token rollback below.
                if (result.Success)
                {
                    await _consentUserRepository.UpdateAsync(
                        dbUser.Id,
                        cu =>
                            cu.UpdateInfo(
                                i =>
                                    {
                                        // VaultOwnerInvited passes true and ConsentEntityInvited
                                        // passes false to the same call. Any other type throws
                                        // here after the mail has already gone out, and the catch
                                        // below then treats the send as failed.
                                        switch (templateType)
                                        {
                                            case ConsentAgreementMailTemplateTypes.VaultOwnerInvited:
                                                return i.ConsentInviteSent(true);
                                            case ConsentAgreementMailTemplateTypes.ConsentEntityInvited:
                                                return i.ConsentInviteSent(false);
                                            case ConsentAgreementMailTemplateTypes.AccessLinkReSent:
                                                return i.LoginLinkSent();
                                            default:
                                                throw new NotSupportedException(
                                                    $"Template type {templateType} is not supported");
                                        }
                                    }));
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to send email", e);
                // Any exception, including the simulated one, becomes an unsuccessful response
                // carrying the exception message.
                result = new SendResponse
                         {
                             Success = false,
                             Message = e.Message
                         };
            }
            // Rollback path: the token and expiry return to their earlier values, and the failure
            // message from result is stored on the user info.
            await _consentUserRepository.UpdateAsync(
                dbUser.Id,
                cu =>
                    {
                        cu.AuthToken = oldAuthToken;
                        cu.AuthTokenExpires = oldAuthTokenExpires;
                        cu.UpdateInfo(i => i.EmailSendFailed(result.Message));
                        return true;
                    });
            return result;
        }
    }
}
