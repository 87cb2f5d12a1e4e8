/*
 * Database entity for a media share and its items, converting to and from the MediaShare data
 * object. Items are stored as join rows holding only the media item id and the share id.
 * Converting back therefore yields MediaItem objects with only Id set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Lib.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaShare
    {
        public DbMediaShare()
        {
        }

        /// <summary>
        /// An entity built from a data object always starts with Deleted set to false.
        /// </summary>
        public DbMediaShare(MediaShare mediaShare)
        {
            Id = mediaShare.Id;
            Name = mediaShare.Name;
            ExpiryDate = mediaShare.ExpiryDate;
            Deleted = false;
            Created = mediaShare.Created;
            CreatedBy = mediaShare.CreatedBy;
            MediaFormatId = mediaShare.MediaFormatId;
            if (mediaShare.Items != null)
            {
                // Id is assigned above, so each join row carries this share's id. A null Items
                // list leaves Items null.
                Items = mediaShare.Items.Select(i => new DbMediaShareItem {MediaItemId = i.Id, MediaShareId = Id}).ToList();
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime? ExpiryDate { get; set; }
        public bool Deleted { get; set; }
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public int MediaFormatId { get; set; }
        public List<DbMediaShareItem> Items { get; set; }

        public MediaShare ToMediaShare()
        {
            var mediaShare = new MediaShare
            {
                Id = Id,
                Name = Name,
                ExpiryDate = ExpiryDate,
                Created = Created,
                CreatedBy = CreatedBy,
                MediaFormatId = MediaFormatId,
            };
            if (Items != null)
            {
                // Only the item ids come back; every other MediaItem field stays at its default.
                mediaShare.Items = Items.Select(i => new MediaItem {Id = i.MediaItemId}).ToList();
            }
            return mediaShare;
        }
    }
}
