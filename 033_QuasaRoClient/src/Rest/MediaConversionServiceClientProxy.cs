/*
 * Client side of the media conversion service. Each method passes the inherited Post an operation
 * name and either the media item id alone or an anonymous object pairing it with format ids.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MediaConversionServiceClientProxy : ServiceClientProxyBase, IMediaConversionService
    {
        public MediaConversionServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<MediaContentReference> GetMediaContentReferences(int mediaItemId)
        {
            return Post<IList<MediaContentReference>>("GetMediaContentReferences", mediaItemId);
        }

        public void InvalidateConversion(int mediaItemId, IEnumerable<int> mediaFormats)
        {
            // InvalidateConversion and ClearMediaInformation send the same {mediaItemId,
            // mediaFormats} shape; only the operation name tells them apart.
            Post("InvalidateConversion", new {mediaItemId, mediaFormats });
        }

        public void ClearMediaInformation(int mediaItemId, IEnumerable<int> mediaFormats)
        {
            Post("ClearMediaInformation", new { mediaItemId, mediaFormats });
        }
    }
}
