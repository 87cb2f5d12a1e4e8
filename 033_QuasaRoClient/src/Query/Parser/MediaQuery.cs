/*
 * Generic media query over a format type that needs a parameterless constructor. It carries user
 * publish details and a DisableHtml flag.
 */
using QuasaRo.Common.Data;

using QuasaRo.Common.Extensions;

namespace QuasaRo.Client.Query.Parser
{
    public class MediaQuery<TFormat> : Common.Data.Query.IVQuery<MediaFilter<TFormat>>, IMediaLinqQuery
        where TFormat : MediaFormatBase, new()
    {
        public IUserPublishDetailsData PublishDetailsData { get; set; }
        public bool DisableHtml { get; set; }
    }
}
