using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A set of media items shared through a link, in one media format, until ExpiryDate.
    /// </summary>
    [Serializable]
    public class MediaShare : IItem<string>
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<MediaItem> Items { get; set; }

        public string CreatedBy { get; set; }

        public DateTime Created { get; set; }

        public int MediaFormatId { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public MediaShare()
        {
        }

        public MediaShare(MediaShare mediaShare)
        {
            CopyFrom(mediaShare);
        }

        /// <summary>
        /// The item list is copied into a new list; the items themselves are shared.
        /// </summary>
        public void CopyFrom(MediaShare mediaShare)
        {
            if (mediaShare == null)
            {
                throw new ArgumentNullException(nameof(mediaShare));
            }
            Id = mediaShare.Id;
            Name = mediaShare.Name;
            Items = mediaShare.Items == null ? null : new List<MediaItem>(mediaShare.Items);
            CreatedBy = mediaShare.CreatedBy;
            Created = mediaShare.Created;
            MediaFormatId = mediaShare.MediaFormatId;
            ExpiryDate = mediaShare.ExpiryDate;
        }
    }
}
