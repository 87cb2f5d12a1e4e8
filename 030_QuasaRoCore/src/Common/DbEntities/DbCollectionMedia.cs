/*
 * Links a collection to a media item as one row of the CollectionMedia table.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    [Table("CollectionMedia")]
    public class DbCollectionMedia
    {
        /// <summary>
        /// The key is composite, ordered CollectionId then MediaItemId, so a given media item can
        /// appear in a given collection at most once.
        /// </summary>
        [Key]
        [Column(Order = 1)]
        public int CollectionId { get; set; }

        [Key]
        [Column(Order = 2)]
        public int MediaItemId { get; set; }

        [ForeignKey("CollectionId")]
        public DbCollection Collection { get; set; }

        [ForeignKey("MediaItemId")]
        public DbMediaItem MediaItem { get; set; }

        public DbCollectionMedia()
        {
        }
    }
}
