using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Core.DataAccess.Entities
{
    /// <summary>
    /// Search arguments of MediaItemRepository.Find, taken from a MediaItemQuery's filter. The
    /// caller sets the vaults to search and the formats the result is populated with.
    /// </summary>
    public class FindDbMediaItemQuery : FindDbMediaItemQueryBase
    {
        public FindDbMediaItemQuery()
        {
        }

        public FindDbMediaItemQuery(MediaItemQuery query)
        {
            var filter = query.Filter;
            MediaItemId = filter.Id.ToList();
            VersionId = filter.VersionId.ToList();
            VersionFilter = filter.VersionFilter;
            SearchString = filter.SearchString;
            CollectionId = filter.CollectionId;
            AgreementId = filter.AgreementId;
            WithConsentUserAgreement = filter.WithConsentUserAgreement;
            ConsentUserAgreements = filter.ConsentUserAgreements;
            ConsentUserId = filter.ConsentUserId;
            IsPublished = filter.IsPublished;
            CategoryId = filter.CategoryId;
            MediaItemState = filter.MediaItemState;
            SortOrder = filter.SortOrder;
            Skip = filter.Skip;
            Take = filter.Take;
            PopulateCategories = query.Populate.Categories;
            PopulateShared = query.Populate.Shared;
            PopulateAgreements = query.Populate.Agreements;
        }

        public List<int> MediaFormats { get; set; } = new List<int>();
    }
}
