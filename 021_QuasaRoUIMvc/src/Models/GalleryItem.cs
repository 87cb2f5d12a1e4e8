using System;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// An item of a vault's public gallery: a thumbnail for the image flow and a larger one for
    /// the og:image meta tag.
    /// </summary>
    [Serializable]
    [MediaItem]
    public class GalleryItem : MediaItem
    {
        [ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Height = 300)]
        public Thumbnail Thumbnail { get; set; }

        [ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 1200, Height = 630)]
        public Thumbnail OgThumbnail { get; set; }

        /// <summary>
        /// Items without a thumbnail have nothing to show in the gallery.
        /// </summary>
        public bool Hidden => Thumbnail == null;
    }
}
