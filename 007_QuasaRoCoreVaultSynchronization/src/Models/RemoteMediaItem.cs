using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.VaultSynchronization.Models
{
    /// <summary>
    /// Wraps around regular MediaItem instance and provides additional properties/methods used for remote media items
    /// These have additional metadata and category meta data which is needed to sufficiently transfer data over
    /// </summary>
    public class RemoteMediaItem : HashedMediaItem
    {
        /// <summary>
        /// Metadata definitions used by the media item
        /// </summary>
        public List<MetadataDefinition> MetadataDefinitions
        {
            get;
            set;
        }

        /// <summary>
        /// Backing member for metadata hash code
        /// </summary>
        private string _metadataHashCode;

        /// <summary>
        /// Hashcode for metadata of media item
        /// </summary>
        public override string MetadataHashCode
        {
            get
            {
                // The hash is computed once and cached; later changes to the metadata list do not
                // change the returned value.
                if (_metadataHashCode == null)
                {
                    //Sort this by name
                    //Make an aggregate
                    //Hash it
                    //Assign
                    if (MediaItem.Metadata.Any())
                    {
                        // Sorting by name makes the hash independent of list order; note that this
                        // sorts the wrapped item's list in place.
                        MediaItem.Metadata.Sort((md, md1) => string.Compare(md.Name, md1.Name, System.StringComparison.Ordinal));
                        // Name and value are joined without a separator, so name "AB" with value
                        // "C" and name "A" with value "BC" both give "ABC".
                        var aggregate = MediaItem.Metadata
                            .Select(md => $"{md.Name}{md.Value}")
                            .Aggregate((s1, s2) => s1 + "," + s2);
                        _metadataHashCode = ComputeHash(Encoding.UTF8.GetBytes(aggregate));
                    }
                    else
                    {
                        // A fixed marker is hashed for an empty list so the result is never null
                        // and still differs from any real content.
                        _metadataHashCode = ComputeHash(Encoding.UTF8.GetBytes("<empty>"));
                    }
                }
                return _metadataHashCode;
            }
        }

        /// <summary>
        /// Backing member for category hash code
        /// </summary>
        private string _categoryHashCode;

        /// <summary>
        /// Hashcode for categories of media item
        /// </summary>
        public override string CategoryHashCode
        {
            get
            {
                if (_categoryHashCode == null)
                {
                    //Sort media item category names
                    //Make an aggregate of the name strings
                    //Hash it
                    //Assign
                    if (MediaItem.Categories.Any())
                    {
                        MediaItem.Categories.Sort(
                            (c, c1) => string.Compare(c.Name, c1.Name, System.StringComparison.Ordinal));
                        // Only names go into the hash, so moving a category to another parent
                        // without renaming it leaves the hash unchanged.
                        var aggregate = MediaItem.Categories.Select(c => c.Name ?? "").Aggregate((s1, s2) => s1 + "," + s2);
                        _categoryHashCode = ComputeHash(Encoding.UTF8.GetBytes(aggregate));
                    }
                    else
                    {
                        _categoryHashCode = ComputeHash(Encoding.UTF8.GetBytes("<empty>"));
                    }

                }
                return _categoryHashCode;
            }
        }

        /// <summary>
        /// Hashcode for media item version
        /// </summary>
        public override string VersionHashCode => this.MediaItem.VersionId.ToString();
    }
}
