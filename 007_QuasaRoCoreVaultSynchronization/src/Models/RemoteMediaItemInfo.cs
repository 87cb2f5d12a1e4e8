namespace QuasaRo.Core.VaultSynchronization.Models
{
    /// <summary>
    /// Metadata info placed in remote media item
    /// We need this when synchronizing as a slave to figure out if we already have analyzed this media item
    /// </summary>
    public class RemoteMediaItemInfo
    {
        /// <summary>
        /// Default empty constructor
        /// </summary>
        public RemoteMediaItemInfo()
        {
        }

        /// <summary>
        /// Initialize from a model instance
        /// </summary>
        /// <param name="item"></param>
        public RemoteMediaItemInfo(RemoteMediaItem item)
        {
            // The constructor copies hashes computed on the remote side; the local item later
            // returns them from its RemoteMediaItemInfo to decide whether the remote item has
            // changed.
            Id = item.MediaItem.Id;
            VersionId = item.MediaItem.VersionId;
            // Reading these properties computes and caches the hashes, sorting the remote item's
            // metadata and category lists in place.
            MetadataHash = item.MetadataHashCode;
            CategoryHash = item.CategoryHashCode;
        }

        /// <summary>
        /// Id of media item
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Version of media item
        /// </summary>
        public int VersionId { get; set; }

        /// <summary>
        /// Metadata hash code for media item
        /// </summary>
        public string MetadataHash { get; set; }

        /// <summary>
        /// Category hash code for media item
        /// </summary>
        public string CategoryHash { get; set; }

    }
}
