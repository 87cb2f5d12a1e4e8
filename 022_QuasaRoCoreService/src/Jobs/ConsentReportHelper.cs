using System.Collections.Generic;
using System.Threading.Tasks;

using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    /// <summary>
    /// Builds the per-item consent report data from cached agreements and published media.
    /// </summary>
    public class ConsentReportHelper
    {
        private readonly IApplicationInstanceCache _applicationInstanceCache;
        private readonly IMediaItemRepository _mediaItemRepository;

        public ConsentReportHelper(IApplicationInstanceCache appInstanceCache, IMediaItemRepository mediaItemRepository)
        {
            _applicationInstanceCache = appInstanceCache;
            _mediaItemRepository = mediaItemRepository;
        }

        public async Task<ConsentReportData> GenerateConsentReportDataAsync()
        {
            var data = new ConsentReportData();
            var consentUserAgreements = _applicationInstanceCache.GetConsentUserAgreementsByFilter(ConsentUserAgreementStatusFilterFlag.AnyConsentUserAgreement);
            var notSetConsents = _applicationInstanceCache.GetConsentUserAgreementsByFilter(ConsentUserAgreementStatusFilterFlag.AnySetConsent);
            var disagreedConsents = _applicationInstanceCache.GetConsentUserAgreementsByFilter(ConsentUserAgreementStatusFilterFlag.AnyEnabledWithNotGiven);

            // Returns empty data when the second and third filters find nothing. The first
            // filter's result is not checked here.
            if (notSetConsents.Count == 0 && disagreedConsents.Count == 0)
                return data;

            Dictionary<int, int> itemsWithExpiredConsent = await _mediaItemRepository.FindPublishedItemsAssociatedWithConsentsAsync(consentUserAgreements);
            Dictionary<int, int> itemsWithDisagreedConsent = await _mediaItemRepository.FindPublishedItemsAssociatedWithConsentsAsync(disagreedConsents);
            Dictionary<int, int> itemsWithNoSetConsent = await _mediaItemRepository.FindPublishedItemsAssociatedWithConsentsAsync(notSetConsents);

            // only send one warning per item for highest order condition
            foreach (int itemId in itemsWithExpiredConsent.Keys)
            {
                // Removal happens on the other dictionaries, not the one being iterated, so
                // changing them inside the loop is allowed.
                if (itemsWithDisagreedConsent.ContainsKey(itemId))
                    itemsWithDisagreedConsent.Remove(itemId);
                if (itemsWithNoSetConsent.ContainsKey(itemId))
                    itemsWithNoSetConsent.Remove(itemId);
            }
            foreach (int itemId in itemsWithDisagreedConsent.Keys)
            {
                if (itemsWithNoSetConsent.ContainsKey(itemId))
                    itemsWithNoSetConsent.Remove(itemId);
            }

            data.ItemsWithExpiredConsent = itemsWithExpiredConsent;
            data.ItemsWithDisagreedConsent = itemsWithDisagreedConsent;
            data.ItemsWithNoSetConsent = itemsWithNoSetConsent;
            return data;
        }
    }
}
