/*
 * Reports whether a send succeeded, with an accompanying message.
 */
namespace QuasaRo.Core.Common.Services
{
    public class SendResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
