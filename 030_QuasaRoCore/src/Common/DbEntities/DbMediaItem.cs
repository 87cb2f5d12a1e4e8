/*
 * Database entity for a media item, linking its vault, categories, agreements, consent agreements,
 * shares and current version. ToMediaItem flattens it into a MediaItem data object, taking the
 * name, creator and date added from the attached version. ShallowCopy duplicates only the scalar
 * columns.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaItem
    {
        public int MediaItemId { get; set; }
        public int? VaultId { get; set; }
        public bool Deleted { get; set; }
        public DateTime? DeletedDate { get; set; }
        public byte[] Version { get; set; }

        public DbVault Vault { get; set; }
        public ICollection<DbCategory> Categories { get; set; }
        public ICollection<DbAgreement> Agreements{ get; set; }
        public ICollection<DbConsentUserAgreement> ConsentUserAgreements{ get; set; }
        public ICollection<DbMediaShareItem> MediaShareItems { get; set; }

        public int? CurrentVersionId { get; set; }
        public DbMediaVersion MediaVersion { get; set; }

        public AssetStates State { get; set; }

        public MediaItem ToMediaItem(bool populateMediaVersion = false)
        {
            // A null VaultId or CurrentVersionId becomes 0 in the data object.
            var mediaItem = new MediaItem
            {
                Id = MediaItemId,
                VaultId = VaultId.GetValueOrDefault(),
                CurrentVersionId = CurrentVersionId.GetValueOrDefault(),
                State = State,
                DeletedDate = DeletedDate
            };

            // Without a loaded MediaVersion, the result gets no Name, VersionId, AddedBy,
            // DateAdded or duplicate ids.
            if (MediaVersion != null)
            {
                mediaItem.AddedBy = MediaVersion.CreatedBy;
                mediaItem.DateAdded = MediaVersion.Created;
                if (MediaVersion.DuplicateVersionId != null)
                    mediaItem.DuplicateVersionId = new List<int>(MediaVersion.DuplicateVersionId);
                mediaItem.VersionId = MediaVersion.Id;
                mediaItem.Name = MediaVersion.Name;

                // The version is converted only when asked. ToMediaVersion runs with its default
                // arguments and does not convert this item again, so the two methods cannot
                // recurse into each other.
                if (populateMediaVersion)
                    mediaItem.MediaVersion = MediaVersion.ToMediaVersion();
            }
            // Each collection is converted only when present; a null one leaves the result's
            // default in place.
            if (Categories != null)
            {
                mediaItem.Categories = Categories.ToCategoryList();
            }
            if (Agreements != null)
            {
                mediaItem.Agreements = Agreements.ToAgreementList();
            }
            if (ConsentUserAgreements != null)
            {
                mediaItem.ConsentUserAgreements = ConsentUserAgreements.ToConsentUserAgreementDataList();
            }

            return mediaItem;
        }

        /// <summary>
        /// Copies scalar columns only: Vault, MediaVersion and all collections stay null, and the
        /// Version byte array is shared, not cloned.
        /// </summary>
        public DbMediaItem ShallowCopy()
        {
            return new DbMediaItem
            {
                CurrentVersionId = CurrentVersionId,
                Deleted = Deleted,
                MediaItemId = MediaItemId,
                VaultId = VaultId,
                Version = Version,
                State = State,
                DeletedDate = DeletedDate
            };
        }
    }
}
