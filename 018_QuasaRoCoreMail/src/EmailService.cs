/*
 * Sends an email message through SendGrid and reports the outcome as a response object instead of
 * throwing. The constructor reads the bound options and fails immediately when no sender address
 * is configured, while the API key is checked only on each send. SendAsync stamps the configured
 * sender onto the message, then the private helper builds either a template email, when the
 * message carries a template, or a single email whose plain-text part is derived from the HTML
 * body. Any exception, configuration errors included, becomes a response carrying the exception
 * text.
 */
using System;
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Services;
using Microsoft.Extensions.Options;
using SendGrid;
using SendGrid.Helpers.Mail;
using EmailAddress = QuasaRo.Core.Common.Services.EmailAddress;

namespace QuasaRo.Core.Mail
{
    internal class EmailService : IEmailService
    {
        private readonly MailServiceOptions _options;

        public EmailAddress SenderEmailAddress { get; }

        public EmailService(IOptions<MailServiceOptions> options)
        {
            _options = options.Value;
            if (string.IsNullOrWhiteSpace(_options.SenderEmailAddress))
            {
                throw new QuasaRoConfigurationException($"Missing {MailServiceOptions.ConfigurationSectionName}:SenderEmailAddress");
            }
            SenderEmailAddress = new EmailAddress(_options.SenderEmailAddress, _options.SenderName);
        }

        public async Task<SendResponse> SendAsync(EmailMessage message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_options.SendGridApiKey))
                {
                    throw new QuasaRoConfigurationException($"Missing SendGridApiKey in {MailServiceOptions.ConfigurationSectionName}");
                }

                // Overwrites any sender the caller set, so every email goes out from the
                // configured address.
                message.From = SenderEmailAddress;
                return await SendUsingSendGridAsync(message);
            }
            catch (Exception ex)
            {
                return new SendResponse { Message = BaseException.ExceptionToString(ex) };
            }
        }

        #region private methods

        private async Task<SendResponse> SendUsingSendGridAsync(EmailMessage message)
        {
            // An empty or whitespace host is passed as null so the client falls back to its
            // default base address.
            var client = new SendGridClient(_options.SendGridApiKey, string.IsNullOrWhiteSpace(_options.SendGridHost) ? null : _options.SendGridHost);
            SendGridMessage sendGridMessage;

            if (message.Template != null)
            {
                // This check uses IsNullOrEmpty, so a whitespace-only template id passes here,
                // unlike the other option checks.
                if (string.IsNullOrEmpty(_options.SendGridConsentTemplateId))
                {
                    throw new QuasaRoConfigurationException("Missing SendGridConsentTemplateId for templated emails in MailService");
                }

                sendGridMessage = MailHelper.CreateSingleTemplateEmail(message.From.ToSendGridEmailAddress(),
                    message.To.ToSendGridEmailAddress(), _options.SendGridConsentTemplateId, message.Template);
            }
            else
            {
                // The plain-text alternative is generated from the HTML body, so only HtmlBody
                // needs to be set for non-template mail.
                var plainTextContent = HtmlUtilities.ConvertToPlainText(message.HtmlBody);
                sendGridMessage = MailHelper.CreateSingleEmail(message.From.ToSendGridEmailAddress(), message.To.ToSendGridEmailAddress(), message.Subject, plainTextContent, message.HtmlBody);
            }

            var response = await client.SendEmailAsync(sendGridMessage);

            if (response == null)
            {
                return new SendResponse { Message = "Email message could not be sent. No response from server" };
            }

            var responseBody = await response.Body.ReadAsStringAsync();
            // Success follows the HTTP status of the reply, and Message joins the status code and
            // body text, e.g. "Accepted " followed by an empty body.
            return new SendResponse { Success = response.IsSuccessStatusCode, Message = $"{response.StatusCode} {responseBody}" };
        }

        #endregion
    }
}
