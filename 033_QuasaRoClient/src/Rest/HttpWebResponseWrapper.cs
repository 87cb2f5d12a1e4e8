/*
 * Adapts a framework HttpWebResponse to the IHttpWebResponse interface, forwarding each property
 * and method straight to the wrapped instance and keeping no state or logic of its own.
 */
using System.IO;
using System.Net;

namespace QuasaRo.Client.Rest {
    internal class HttpWebResponseWrapper : IHttpWebResponse {
        private readonly HttpWebResponse _httpWebResponse;

        public string ContentType {
            get { return _httpWebResponse.ContentType; }
        }

        public HttpStatusCode StatusCode {
            get { return _httpWebResponse.StatusCode; }
        }

        public string StatusDescription {
            get { return _httpWebResponse.StatusDescription; }
        }

        public WebHeaderCollection Headers {
            get { return _httpWebResponse.Headers; }
        }
            
        public HttpWebResponseWrapper(HttpWebResponse httpWebResponse) {
            _httpWebResponse = httpWebResponse;
        }

        public Stream GetResponseStream() {
            return _httpWebResponse.GetResponseStream();
        }

        /// <summary>
        /// Closes the wrapped response, which also ends its response stream, so read that stream
        /// before calling this.
        /// </summary>
        public void Close() {
            _httpWebResponse.Close();
        }
    }
}
