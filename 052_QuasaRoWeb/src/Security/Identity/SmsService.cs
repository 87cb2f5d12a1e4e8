using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;

namespace QuasaRo.Web.Security.Identity
{
    /// <summary>
    /// Text messages for phone security codes. No SMS gateway is configured for the product, so
    /// sending fails with NotSupportedException.
    /// </summary>
    public class SmsService : IIdentityMessageService
    {
        public Task SendAsync(IdentityMessage message)
        {
            throw new NotSupportedException("No SMS gateway is configured; cannot send a text message to " + message.Destination);
        }
    }
}
