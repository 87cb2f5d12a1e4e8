/*
 * Emails a consent summary for used media to a configured recipient on each scheduled run. It
 * stops early and logs why when digital consent is inactive or the report interval is not
 * positive. It also stops early when no item falls into any consent category or when the public
 * site URL or recipient is missing. Otherwise it builds one localized line per non-empty category
 * and sends a templated mail linking to the consent report page. All async work is waited on
 * synchronously, and a failed send is logged rather than thrown.
 */
using System.Collections.Generic;

using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Mail;
using QuasaRo.Core.Service.Properties;

using Microsoft.Extensions.DependencyInjection;

namespace QuasaRo.Core.Service.Jobs
{
    internal sealed class ConsentReportJob : IScheduledJob2
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConsentReportJob));
        private readonly IApplicationInstanceCache _applicationInstanceCache;
        private readonly DataAccess.IDbApplicationSettingsHelper _dbApplicationSettingsHelper;
        private readonly IMediaItemRepository _mediaItemRepository;

        /// <summary>
        /// Dependencies come from the object factory at construction, while the report helper is
        /// created fresh on each run from two of them.
        /// </summary>
        public ConsentReportJob()
        {
            _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            _dbApplicationSettingsHelper = IVObjectFactory.GetInstance<DataAccess.IDbApplicationSettingsHelper>();
            // ReSharper disable once UnusedVariable
            IConsentUserAgreementRepository consentUserAgreementRepository = IVObjectFactory.GetInstance<IConsentUserAgreementRepository>();
            _mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
        }

        public void Run(ICancellationToken cancellationToken)
        {
            if (!QuasaRoHostUtil.DigitalConsentActive)
            {
                Log.Debug("Skipping ConsentReportJob, Digital Consent inactivated");
                return;
            }
            ConsentAgreementSettings consentSettings = _applicationInstanceCache.ConsentAgreementSettings;
            // An interval of zero or less means reporting is off, so a run in that state only logs
            // a warning.
            if (consentSettings.ReportIntervalDays <= 0)
            {
                Log.Warn(
                    $"ConsentReport job is called even if report interval days is less than 1 {consentSettings.ReportIntervalDays}");
                return;
            }
            var generator = new ConsentReportHelper(_applicationInstanceCache, _mediaItemRepository);
            ConsentReportData reportData = generator.GenerateConsentReportDataAsync().Result; // run synchronously to avoid being interrupted by installation-shutdown

            InstanceSettings instanceSettings = _dbApplicationSettingsHelper.InstanceSettings;
            // Resources.Culture is static, so setting it makes the messages and subject below use
            // the instance's culture and also affects any other reader of Resources.
            Resources.Culture = instanceSettings.GetCultureInfo();
            var summaryItems = new List<string>();
            // Each category adds a line only when it has entries; with 2 expired and 0 disagreed
            // items, only the expired line is added, formatted with 2.
            if (reportData.ItemsWithExpiredConsent.Count > 0)
                summaryItems.Add(string.Format(Resources.ConsentReportJob_Message_x_UsedMediaConsentExpired, reportData.ItemsWithExpiredConsent.Count));
            if (reportData.ItemsWithDisagreedConsent.Count > 0)
                summaryItems.Add(string.Format(Resources.ConsentReportJob_Message_x_UsedMediaConsentDenied, reportData.ItemsWithDisagreedConsent.Count));
            if (reportData.ItemsWithNoSetConsent.Count > 0)
                summaryItems.Add(string.Format(Resources.ConsentReportJob_Message_x_UsedMediaConsentNotGiven, reportData.ItemsWithNoSetConsent.Count));

            // When nothing is found no mail is sent; the URL and recipient checks below only
            // matter when there is something to report.
            if (summaryItems.Count == 0)
            {
                Log.Debug("No used media associated with consent agreements of status not set or disagreed were found.");
                return;
            }

            if (string.IsNullOrWhiteSpace(instanceSettings.PublicSiteUrl))
            {
                Log.Warn("Cannot create report. Missing PublicSiteUrl in InstanceSettings");
                return;
            }
            string recipientEmail = consentSettings.ReportRecipientEmail;
            if (string.IsNullOrEmpty(recipientEmail))
            {
                Log.Warn("Cannot send consent report since recipient is missing");
                return;
            }
            var publicSiteUri = new System.Uri(instanceSettings.PublicSiteUrl, System.UriKind.Absolute);
            // The string form of the absolute Uri is joined directly to the relative path, with no
            // separator added here.
            var linkUri = $"{publicSiteUri}library/consentreport";

            // The mail service comes from the host's service provider, unlike the other
            // dependencies, which are taken from the object factory in the constructor.
            var emailSender = QuasaRoHostUtil.Services.GetRequiredService<IEmailService>();
            // The body is one paragraph: the summary heading, a line break, then the category
            // lines joined by HTML line breaks.
            var message = new EmailMessage
                    {
                        To = new EmailAddress(recipientEmail, null),
                        Subject = Resources.ConsentReportJob_MailSubject,
                        Template = new SendGridTemplate //Should perhaps not be linked to SendGridTemplate
                        {
                            Subject = Resources.ConsentReportJob_MailSubject,
                            Heading = Resources.ConsentReportJob_MailBodyHeading,
                            MessageText = "<p>" + Resources.ConsentReportJob_Message_SummaryHeading + "<br/>\r\n" + summaryItems.Join("<br/>") + "</p>",
                            ButtonLink = linkUri,
                            ButtonText = Resources.ConsentReportJob_Message_LinkToReportText
                        }
                    };
            // Blocking on the send keeps the run synchronous; a failed response is only logged
            // below, and the run still ends normally.
            SendResponse sendResponse = emailSender.SendAsync(message).Result;
            if (sendResponse.Success)
                return;
            Log.Error("Failed to send consent report: " + sendResponse.Message);
        }

        /// <summary>
        /// The job holds no resources, so disposal does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
