using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// One uploaded version of a media item.
    /// </summary>
    [Serializable]
    public class MediaVersion : IItem<int>
    {
        public int Id { get; set; }

        public int MediaItemId { get; set; }

        public string Name { get; set; }

        public string Comment { get; set; }

        public DateTime Created { get; set; }

        public string CreatedBy { get; set; }

        /// <summary>
        /// Filled only when asked for.
        /// </summary>
        public MediaItem MediaItem { get; set; }
    }
}
