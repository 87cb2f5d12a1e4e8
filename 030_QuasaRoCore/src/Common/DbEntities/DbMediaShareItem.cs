/*
 * Join row tying a media item to a share, with its own Deleted flag.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaShareItem
    {
        public string MediaShareId { get; set; }
        public int MediaItemId { get; set; }
        public bool Deleted { get; set; }
    }
}
