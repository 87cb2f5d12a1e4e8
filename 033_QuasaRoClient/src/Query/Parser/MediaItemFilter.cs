/*
 * Extends the common media item filter with a list of media item references.
 */
using System.Collections.Generic;

using QuasaRo.Client.Descriptors;

namespace QuasaRo.Client.Query.Parser
{
    public class MediaItemFilter : Common.Data.Query.MediaItemFilter
    {
        public IList<MediaItemReference> Items { get; set; }
    }
}
