using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Response headers signed into a SAS URI; the service sends them back when the link is read.
    /// </summary>
    public class SasBlobHeaders
    {
        public string ContentType { get; set; }
        public string ContentDisposition { get; set; }

        public SharedAccessBlobHeaders ToSharedAccessBlobHeaders() => new SharedAccessBlobHeaders { ContentType = ContentType, ContentDisposition = ContentDisposition };
    }
}
