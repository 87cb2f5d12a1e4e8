/*
 * Declares the HTTP response members that code in this namespace reads, so callers can depend on
 * this interface rather than HttpWebResponse itself.
 */
using System.IO;
using System.Net;

namespace QuasaRo.Client.Rest {
    public interface IHttpWebResponse {
        string ContentType { get; }
        HttpStatusCode StatusCode { get; }
        string StatusDescription { get; }
        WebHeaderCollection Headers { get; }

        Stream GetResponseStream();
        void Close();
    }
}
