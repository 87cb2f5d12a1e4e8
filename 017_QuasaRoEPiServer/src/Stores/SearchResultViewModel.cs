/*
 * Search result shape for the browser store: a MediaItem plus a 70 by 70 scale-to-fill thumbnail
 * and the original media, under fixed JSON names.
 */
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using Newtonsoft.Json;

namespace QuasaRo.EPiServer.Stores
{
    public class SearchResultViewModel : MediaItem
    {
        [JsonProperty("Thumbnail")]
        [ResizeEffect(1, Width = 70, Height = 70, ResizeMode = ResizeMode.ScaleToFill)]
        public Thumbnail Thumbnail { get; set; }

        [JsonProperty("OriginalItem")]
        public Media OriginalItem { get; set; }
    }
}
