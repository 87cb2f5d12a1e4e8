using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A media item: one file in a vault, in its current (or a requested) version. What is
    /// populated beyond the identity fields depends on the MediaItemPopulationQuery used.
    /// </summary>
    [Serializable]
    public class MediaItem : IItem<int>
    {
        public int Id { get; set; }

        public int VaultId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The version these data were read from.
        /// </summary>
        public int VersionId { get; set; }

        public int CurrentVersionId { get; set; }

        public AssetStates State { get; set; }

        public DateTime? DeletedDate { get; set; }

        public string AddedBy { get; set; }

        public DateTime DateAdded { get; set; }

        public List<Metadata> Metadata { get; set; }

        /// <summary>
        /// The media for each format asked for in MediaItemPopulationQuery.MediaFormats.
        /// </summary>
        public List<Media> MediaConversions { get; set; }

        public List<Category> Categories { get; set; }

        public List<AgreementListData> Agreements { get; set; }

        public List<ConsentUserAgreementData> ConsentUserAgreements { get; set; }

        /// <summary>
        /// Other versions with the same content.
        /// </summary>
        public List<int> DuplicateVersionId { get; set; }

        public MediaVersion MediaVersion { get; set; }

        public List<PublishInformation> PublishInformation { get; set; }

        public VaultRoles? Access { get; set; }

        public bool? CanBeDownloaded { get; set; }

        public MediaItem()
        {
        }

        public MediaItem(MediaItem mediaItem)
        {
            if (mediaItem == null)
            {
                throw new ArgumentNullException(nameof(mediaItem));
            }
            mediaItem.CopyTo(this);
        }

        /// <summary>
        /// Copies every field into target. Lists are copied into new lists, and metadata, media
        /// and categories are cloned, so changing the target leaves this item as it was.
        /// </summary>
        public void CopyTo(MediaItem target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            target.Id = Id;
            target.VaultId = VaultId;
            target.Name = Name;
            target.VersionId = VersionId;
            target.CurrentVersionId = CurrentVersionId;
            target.State = State;
            target.DeletedDate = DeletedDate;
            target.AddedBy = AddedBy;
            target.DateAdded = DateAdded;
            target.Metadata = Metadata?.Select(m => m.Clone()).ToList();
            target.MediaConversions = MediaConversions?.Select(m => m?.Clone()).ToList();
            target.Categories = Categories?.Select(c => c.Clone()).ToList();
            target.Agreements = Agreements == null ? null : new List<AgreementListData>(Agreements);
            target.ConsentUserAgreements = ConsentUserAgreements?.Select(c => (ConsentUserAgreementData)c.Clone()).ToList();
            target.DuplicateVersionId = DuplicateVersionId == null ? null : new List<int>(DuplicateVersionId);
            target.MediaVersion = MediaVersion;
            target.PublishInformation = PublishInformation == null ? null : new List<PublishInformation>(PublishInformation);
            target.Access = Access;
            target.CanBeDownloaded = CanBeDownloaded;
        }
    }
}
