using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;

namespace QuasaRo.Web.Security.Identity
{
    /// <summary>
    /// Sends the user manager's messages (password reset, security codes) by SMTP, with the
    /// server and sender of the system.net/mailSettings configuration.
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        public async Task SendAsync(IdentityMessage message)
        {
            using (var client = new SmtpClient())
            using (var mail = new MailMessage())
            {
                mail.To.Add(message.Destination);
                mail.Subject = message.Subject;
                mail.Body = message.Body;
                mail.IsBodyHtml = true;
                await client.SendMailAsync(mail);
            }
        }
    }
}
