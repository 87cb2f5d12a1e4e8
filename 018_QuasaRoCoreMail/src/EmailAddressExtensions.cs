/*
 * Converts the service layer's email address into the SendGrid library's address type by copying
 * its address and display name.
 */
using SendGrid.Helpers.Mail;
using EmailAddress = QuasaRo.Core.Common.Services.EmailAddress;

namespace QuasaRo.Core.Mail
{
    internal static class EmailAddressExtensions
    {
        public static SendGrid.Helpers.Mail.EmailAddress ToSendGridEmailAddress(this EmailAddress emailAddress)
        {
            return new SendGrid.Helpers.Mail.EmailAddress(emailAddress.Address, emailAddress.Name);
        }
    }
}
