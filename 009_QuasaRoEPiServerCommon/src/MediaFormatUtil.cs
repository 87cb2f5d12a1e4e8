/*
 * Finds the server's thumbnail format matching a list of effects. It builds a ThumbnailFormat
 * holding them, uses it as the filter of a format query sent through an SDK client channel, and
 * casts the one result. Single throws unless exactly one format matches.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.EPiServer.Common
{
    public static class MediaFormatUtil
    {
        public static ThumbnailFormat GetThumbnailFormatWithEffects(params Effect[] effects)
        {
            return GetThumbnailFormatWithEffects((IList<Effect>)effects);
        }

        public static ThumbnailFormat GetThumbnailFormatWithEffects(IList<Effect> effects)
        {
            var thumb = new ThumbnailFormat();
            thumb.Effects.AddRange(effects);
            var query = new MediaFormatQuery() {Filter = {Format = thumb}};
            var channel = QuasaRo.Client.ClientFactory.GetSdkClient().CreateChannel<QuasaRo.Common.Services.IMediaFormatService>();
            return (ThumbnailFormat)channel.Find(query).Single();
        }

    }
}
