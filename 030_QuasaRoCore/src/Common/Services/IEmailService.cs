/*
 * Email contract: sends a message asynchronously, reports the outcome as a SendResponse and
 * exposes the sender address.
 */
using System.Threading.Tasks;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The eMail service interface.
    /// </summary>
    public interface IEmailService
    {
        Task<SendResponse> SendAsync(EmailMessage message);
        EmailAddress SenderEmailAddress { get; }
    }
}
