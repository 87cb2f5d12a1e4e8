/*
 * Database entity for one version of a media item, with its metadata, content references and
 * duplicate version ids. ToMediaVersion copies the basic fields into a MediaVersion and can attach
 * the parent item.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaVersion
    {
        public int Id { get; set; }
        public int MediaItemId { get; set; }
        public string Name { get; set; }
        public DbMediaItem MediaItem { get; set; }
        public MediaItemStates State { get; set; }
        public bool Deleted { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }

        public int? ContentHashId { get; set; }
        public string Comment { get; set; }
        public ICollection<DbMetadata> Metadata { get; set; }
        public ICollection<DbMediaContentReference> MediaContentReferences { get; set; }
        public IList<int> DuplicateVersionId { get; set; }
        public byte[] Version { get; set; }

        public MediaVersion ToMediaVersion(bool populateMediaItem = false)
        {
            var mediaVersion = new MediaVersion
            {
                Comment = Comment,
                Created = Created,
                CreatedBy = CreatedBy,
                MediaItemId = MediaItemId,
                Name = Name,
                Id = Id,
            };
            // Metadata, content references and duplicate ids are not carried over. The item is
            // converted with its default arguments, so it does not convert this version back and
            // the two calls cannot recurse.
            if (populateMediaItem && MediaItem != null)
                mediaVersion.MediaItem = MediaItem.ToMediaItem();
            return mediaVersion;
        }
    }
}
