/*
 * Holds the mail settings read from the "MailService" configuration section, plus a completeness
 * check.
 */
namespace QuasaRo.Core.Mail
{
    public class MailServiceOptions
    {
        public const string ConfigurationSectionName = "MailService";

        public string SendGridApiKey { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public string SendGridConsentTemplateId { get; set; }

        /// <summary>
        /// Base address of the SendGrid API; empty means SendGrid's own (https://api.sendgrid.com).
        /// </summary>
        public string SendGridHost { get; set; }

        /// <summary>
        /// Returns false as soon as the key, sender address, sender name or template id is null,
        /// empty or whitespace; the host is not checked, so leaving it unset is still valid.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(SendGridApiKey))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(SenderEmailAddress))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(SenderName))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(SendGridConsentTemplateId))
            {
                return false;
            }

            return true;
        }
    }
}
