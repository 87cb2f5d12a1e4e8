/*
 * Result for one document in an index operation: success flag, document id, HTTP status and error
 * message.
 */
using System.Net;

namespace QuasaRo.Core.Common.Search
{
    public class IndexDocumentResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
