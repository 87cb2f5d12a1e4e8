/*
 * Media content located at an external URL, whose size can be queried remotely.
 */
using System.Net;

namespace QuasaRo.Core.Common.Data
{
    public class ExternalMediaContent : MediaContent
    {
        public ExternalMediaContent()
        {
        }

        public ExternalMediaContent(MediaContentBase reference) : base(reference)
        {
        }

        public string RedirectUrl { get; set; }

        public long CalculateTotalLength()
        {
            // Sends an HTTP HEAD request to RedirectUrl and returns the response's Content-Length,
            // which is -1 when the header is absent.
            var webRequest = WebRequest.CreateHttp(RedirectUrl);
            webRequest.Method = "HEAD";
            using (var webResponse = webRequest.GetResponse())
            {
                return webResponse.ContentLength;
            }
        }
    }
}
