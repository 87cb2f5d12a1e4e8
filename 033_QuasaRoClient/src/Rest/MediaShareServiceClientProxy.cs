/*
 * Client side of the media share service. Each method forwards to the inherited Post with an
 * operation name and a payload: a share, an id, an id list, or an id paired with a query.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MediaShareServiceClientProxy : ServiceClientProxyBase, IMediaShareService
    {
        public MediaShareServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public MediaShare Save(MediaShare mediaShare)
        {
            return Post<MediaShare>("Save", mediaShare);
        }

        public MediaShare Get(string id, MediaItemQuery query)
        {
            // id and query travel together as one anonymous payload whose member names match the
            // parameter names.
            return Post<MediaShare>("Get", new { id, query});
        }

        public IEnumerable<MediaShare> FindShareByMediaItemId(int mediaItemId)
        {
            return Post<IEnumerable<MediaShare>>("FindShareByMediaItemId", mediaItemId);
        }

        public void Delete(string shareId)
        {
            Post("delete", shareId);
        }

        public IEnumerable<MediaShare> GetShares(IList<string> id)
        {
            // The whole id list is sent as a single payload, so one call returns the shares for
            // several ids.
            return Post<IEnumerable<MediaShare>>("GetShares", id);
        }
    }
}
