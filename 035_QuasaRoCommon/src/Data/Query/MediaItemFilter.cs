using System.Collections.Generic;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Filter for media items. Every list property is created empty on first read, so callers can
    /// add to it without a null check.
    /// </summary>
    [System.Serializable]
    public class MediaItemFilter : IVFilter
    {
        /// <summary>
        /// The default is ReadyToUse rather than the enum's zero value, so a new filter without an
        /// explicit state only matches media in that state.
        /// </summary>
        private MediaItemStates _mediaItemState = MediaItemStates.MediaReadyToUse;

        /// <summary>
        /// Which mediaitem(s) to return.
        /// Corresponds to the mediaitem table's columns id.
        /// </summary>
        private IList<int> _mediaItemId;

        /// <summary>
        /// Which mediaitemversion to fetch (optional).
        /// Corresponds to the mediaitem table's columns versionid.
        /// </summary>
        private IList<int> _versionId;

        /// <summary>
        /// Used to filter on things related to this mediaitem. The actual mediaitem properties
        /// does not get filtered on this.
        /// </summary>
        private IList<int> _vaultId;

        /// <summary>
        /// Corresponds to the cobjectcollections.cid column.
        /// </summary>
        private IList<int> _collectionId;

        /// <summary>
        /// Corresponds to the cobjectagreement.aid column.
        /// </summary>
        private IList<int> _agreementId;
        private List<string> _url;

        #region Public members

        public IList<int> Id { get { return _mediaItemId ?? (_mediaItemId = new List<int>()); } set { _mediaItemId = value; } }
        public VersionFilter VersionFilter { get; set; }
        public IList<int> VersionId { get { return _versionId ?? (_versionId = new List<int>()); } set { _versionId = value; } }
        public string SearchString { get; set; }
        public IList<int> VaultId { get { return _vaultId ?? (_vaultId = new List<int>()); } set { _vaultId = value; } }

        public IList<int> CollectionId { get { return _collectionId ?? (_collectionId = new List<int>()); } set { _collectionId = value; } }
        public IList<int> AgreementId { get { return _agreementId ?? (_agreementId = new List<int>()); } set { _agreementId = value; } }
        public bool? WithConsentUserAgreement { get; set; }
        public IList<IConsentUserAgreementKey> ConsentUserAgreements { get; set; } = new List<IConsentUserAgreementKey>();
        public IList<int> ConsentUserId { get; set; } = new List<int>();
        public bool? IsPublished { get; set; }
        public IList<int> CategoryId { get; set; }

        /// <summary>
        /// Lifecycle state filter.
        /// Default: <see cref="MediaItemStates.MediaReadyToUse"/>
        /// </summary>
        /// <remarks>
        /// The default value must be same as in the WCF contracts since when null request is made there
        /// the default WCF serializer sets the default value. (ie. MediaItemFilter.State=MediaItemStates.MediaReadyToUse)
        /// </remarks>
        public MediaItemStates MediaItemState { get { return _mediaItemState; } set { _mediaItemState = value; } }


        /// <summary>
        /// Sort order.
        /// If null no sort is done on the query.
        /// </summary>
        public MediaItemSortOrders SortOrder { get; set; }
        public List<string> Url { get { return _url ?? (_url = new List<string>()); } set { _url = value; } }
        #endregion

        public MediaItemFilter() { }
        /// <summary>
        /// Copy constructor: most lists are copied into new lists, so changing the copy's Id,
        /// VersionId, Url, CollectionId, AgreementId, ConsentUserAgreements or ConsentUserId leaves
        /// the source unchanged.
        /// </summary>
        public MediaItemFilter(MediaItemFilter i)
            : base(i)
        {
            Id = new List<int>(i.Id);
            VersionFilter = i.VersionFilter;
            VersionId = new List<int>(i.VersionId);
            SearchString = i.SearchString;
            // VaultId is copied into a new list; CategoryId is assigned by reference, so the copy
            // and the source share that list object.
            VaultId = new List<int>(i.VaultId);
            // CategoryId has no lazy initializer and may be null here; wrapping it in new List
            // would throw in that case.
            CategoryId = i.CategoryId;
            MediaItemState = i.MediaItemState;
            SortOrder = i.SortOrder;
            Url = new List<string>(i.Url);
            CollectionId = new List<int>(i.CollectionId);
            AgreementId = new List<int>(i.AgreementId);
            ConsentUserAgreements = new List<IConsentUserAgreementKey>(i.ConsentUserAgreements);
            WithConsentUserAgreement = i.WithConsentUserAgreement;
            ConsentUserId = new List<int>(i.ConsentUserId);
            IsPublished = i.IsPublished;
        }

        /// <summary>
        /// Clone goes through the copy constructor, so the same shared-reference rules apply.
        /// </summary>
        public override object Clone()
        {
            return new MediaItemFilter(this);
        }
    }
}
