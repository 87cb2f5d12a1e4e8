/*
 * Sends digital-consent invite and reminder emails to consent users whose consent state is still
 * NotSet. The scheduler calls Run, which loads those users, parses each user's stored info and
 * sends an invite when none has been sent yet, otherwise a reminder. Both paths end in
 * SendEmailAsync. That method applies an error back-off unless forced, opens a request operation
 * context for the duration of the send, and hands the user and template type to
 * ConsentEmailHelper. Settings and repositories are resolved once, when the job is constructed,
 * and reused for every user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;

using JetBrains.Annotations;

using Microsoft.Extensions.DependencyInjection;

namespace QuasaRo.Core.Service.Jobs
{
    [UsedImplicitly]
    public sealed class ConsentUserEmailJob : IScheduledJob2, IDisposable
    {
        /// <summary>
        /// Read once from the application instance cache in the constructor; Run and every send
        /// method use this same value.
        /// </summary>
        private ConsentAgreementSettings Settings { get; }
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConsentUserEmailJob));

        private readonly IConsentUserRepository _consentUserRepository = IVObjectFactory.GetInstance<IConsentUserRepository>();
        private readonly IApplicationInstanceCache _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
        private readonly IDbApplicationSettingsHelper _dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
        /// <summary>
        /// One day; after more than three email errors, sends to a user are held back until this
        /// long after the last error.
        /// </summary>
        private static readonly TimeSpan IntervalBetweenErrors = new TimeSpan(1, 0, 0, 0);

        public ConsentUserEmailJob()
        {
            Settings = _applicationInstanceCache.ConsentAgreementSettings;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Public entry point for an invite; force lets a caller bypass the error back-off in
        /// SendEmailAsync.
        /// </summary>
        public async Task<SendResponse> SendInviteEmailAsync(DbConsentUser user, ConsentUserInfo info, bool force)
        {
            return await SendEmailAsync(user, info, false, force);
        }

        /// <summary>
        /// Returns a failed response without sending when reminders are switched off or the cap has
        /// been passed. Example: with MaxNoOfReminderEmail 3, a user with NoOfInvitesSent 3 still
        /// gets a reminder, and one with 4 does not.
        /// </summary>
        private async Task<SendResponse> SendReminderEmailAsync(DbConsentUser user, ConsentUserInfo info)
        {
            // A ReminderIntervalHours of zero or less is how reminders are switched off; invites
            // are not affected by this check.
            if (Settings.ReminderIntervalHours < 1)
            {
                string message = "Reminders are inactivated";
                Log.Debug(message);
                return new SendResponse { Success = false, Message = message };
            }

            if (info.NoOfInvitesSent > Settings.MaxNoOfReminderEmail)
            {
                string message = $"Consent user {user.Id} has already been sent the max no of reminders. Ignoring future reminders";
                Log.Debug(message);
                return new SendResponse { Success = false, Message = message };
            }

            return await SendEmailAsync(user, info, true, false);
        }

        private async Task<SendResponse> SendEmailAsync(DbConsentUser user, ConsentUserInfo info, bool isReminder, bool force)
        {
            // force skips the back-off below, so an explicit invite can be sent regardless of
            // earlier failures.
            if (!force)
            {
                //Skip sending email for a while if it has failed more than 3 times
                if (info.NoOfEmailErrors > 3)
                {
                    if (info.LastEmailErrorDate != null)
                    {
                        // Example: with four errors and the last one 10 hours ago, timeLeft is 14
                        // hours and the send is skipped; at 25 hours ago timeLeft is negative and
                        // the send goes ahead. A null error date never blocks a send.
                        TimeSpan timeLeft = info.LastEmailErrorDate.Value.Add(IntervalBetweenErrors) - DateTimeOffset.UtcNow;

                        if (timeLeft > TimeSpan.Zero)
                        {
                            string message = $"Sending email to consent user {user.Id} using email address {user.Email} has failed {info.NoOfEmailErrors} times. Will try again in  {TimeSpanUtil.Format(timeLeft)}";
                            Log.Warn(message);
                            return new SendResponse { Success = false, Message = message };
                        }
                    }
                }
            }

            // The context scope is opened before the email service is resolved and stays open
            // until SendMailAsync completes, so the operation context set next applies to that
            // send.
            using (QuasaRo.Core.Lib.Context<SimpleOwinContext> owinContext = new QuasaRo.Core.Lib.Context<SimpleOwinContext>(new SimpleOwinContext()))
            {
                // Marks the send as coming from this job on the local host rather than from an
                // incoming request.
                OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "ConsentUserEmailJob", Description = "Send consent user " + (isReminder ? "reminder" : "invite") + " email" });
                IEmailService emailService = QuasaRoHostUtil.Services.GetRequiredService<IEmailService>();
                ConsentEmailHelper consentEmailHelper = new ConsentEmailHelper(_applicationInstanceCache, _dbApplicationSettingsHelper, emailService, _consentUserRepository);

                ConsentAgreementMailTemplateTypes emailType = default(ConsentAgreementMailTemplateTypes);

                if (isReminder)
                {
                    emailType = ConsentAgreementMailTemplateTypes.Reminder;
                }
                else
                {
                    emailType = ConsentAgreementMailTemplateTypes.Invite;
                }

                return await consentEmailHelper.SendMailAsync(user, emailType);
            }
        }

        /// <summary>
        /// Processes users one at a time and blocks on each send with Wait. A send that throws
        /// surfaces as an AggregateException and ends the loop for the remaining users. The
        /// returned send responses are not inspected.
        /// </summary>
        public void Run(QuasaRo.Abstractions.ICancellationToken cancellationToken)
        {
            if (!QuasaRoHostUtil.DigitalConsentActive)
            {
                Log.Debug("Skipping ConsentUserEmailJob, Digital Consent inactivated");
                return;
            }

            IList<DbConsentUser> list = _consentUserRepository.GetByState(ConsentStatus.NotSet);

            // Clamped to at least one hour so the cutoff below still works when reminders are off.
            // Example: with 24, the cutoff is now minus 24 hours, and a user last invited 5 hours
            // ago is skipped on this run.
            int noOfHoursBetweenReminders = Math.Max(Settings.ReminderIntervalHours, 1);
            DateTimeOffset collectReminderBefore = DateTimeOffset.UtcNow.Subtract(TimeSpan.FromHours(noOfHoursBetweenReminders));

            foreach (DbConsentUser user in list)
            {
                ConsentUserInfo info = ConsentUserInfo.Parse(user.Info);
                
                //Dont send reminder if invite was sent just a short time ago
                if (info.LastConsentInviteSent != null && info.LastConsentInviteSent > collectReminderBefore)
                {
                    continue;
                }

                //Send invite
                if (info.NoOfInvitesSent == 0)
                {
                    // A user with no invites recorded gets the invite with force false, so the
                    // error back-off still applies.
                    SendInviteEmailAsync(user, info, false).Wait();
                }
                //Send reminder
                else
                {
                    SendReminderEmailAsync(user, info).Wait();
                }
            }
        }

    }
}
