/*
 * Bundles the media items to save with the options for saving them.
 */
using QuasaRo.Common.Data;
using System.Collections.Generic;

namespace QuasaRo.Core.Common.Services
{
    public class MediaServiceSaveRequest
    {
        public IList<MediaItem> MediaItems { get; set; }
        public MediaServiceSaveOptions SaveOptions { get; set; }
    }
}
