/*
 * Client side of the media format service. The property and every method forward to the inherited
 * Post with an operation name and the query, format, id or template list as the payload.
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
    internal class MediaFormatServiceClientProxy : ServiceClientProxyBase, IMediaFormatService
    {
        public MediaFormatServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {

        }

        /// <summary>
        /// Expression-bodied getter, so each read issues a new Post call; callers that need the
        /// value repeatedly should keep it in a local.
        /// </summary>
        public OriginalFormat OriginalFormat => Post<OriginalFormat>("get_originalformat");

        public List<MediaFormatBase> Find(MediaFormatQuery q)
        {
            return Post<List<MediaFormatBase>>("Find", q);
        }

        public MediaFormatBase Store(MediaFormatBase format)
        {
            return Post<MediaFormatBase>("Store", format);
        }

        public void Delete(int formatId)
        {
            Post("Delete", formatId);
        }

        public IList<MediaFormatBase> FindFormats(IList<MediaFormatBase> templates)
        {
            return Post<IList<MediaFormatBase>>("FindFormats", templates);
        }
    }
}
