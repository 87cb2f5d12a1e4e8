using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Core.DataAccess.Entities
{
    /// <summary>
    /// Search arguments of MediaItemRepository: at least one scope (items, versions, vaults,
    /// collections, agreements or consents) plus optional filters, sort order and paging.
    /// </summary>
    public class FindDbMediaItemQueryBase
    {
        public IList<int> MediaItemId { get; set; }

        public IList<int> VersionId { get; set; }

        public int[] VaultsToSearch { get; set; }

        public IList<int> CollectionId { get; set; }

        public IList<int> AgreementId { get; set; }

        public IList<int> ConsentUserId { get; set; }

        public IList<IConsentUserAgreementKey> ConsentUserAgreements { get; set; }

        public bool? WithConsentUserAgreement { get; set; }

        public IList<int> CategoryId { get; set; }

        public bool? IsPublished { get; set; }

        public MediaItemStates MediaItemState { get; set; }

        public VersionFilter VersionFilter { get; set; }

        public string SearchString { get; set; }

        public MediaItemSortOrders SortOrder { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public bool PopulateCategories { get; set; }

        public bool PopulateShared { get; set; }

        public bool PopulateAgreements { get; set; }

        /// <summary>
        /// Fills each found version's DuplicateVersionId with the other versions of the same content hash.
        /// </summary>
        public bool PopulateDuplicateVersionId { get; set; }
    }
}
