/*
 * Reads media storages and consent user agreements out of an IApplicationInstanceCache. The
 * consent lookups treat the flags as two groups: states (NotSet, Agreed, Disagreed) and expiry
 * (Expired, NotExpired). GetConsentUserAgreementsByFilter combines the groups with AND.
 * GetConsentUserAgreementsByAnyFilter queries each flag alone and merges the results, which gives
 * OR.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.Common.Services
{
    public static class ApplicationInstanceCacheExtensionMethods
    {
        public static IMediaStorage GetStorage(this IApplicationInstanceCache aic, int? storageTypeId)
        {
            // A missing id gives null, and so does an id that matches no active storage, through
            // the null-conditional below.
            if (!storageTypeId.HasValue)
            {
                return null;
            }

            return aic.ActiveMediaStorages.FirstOrDefault(s => s.Id == storageTypeId)?.Instance;
        }

        public static IList<ConsentUserAgreementData> GetConsentUserAgreementsByAnyFilter(this IApplicationInstanceCache aic, ConsentUserAgreementStatusFilterFlag status)
        {
            var result = new List<ConsentUserAgreementData>();

            var statuses = new[] { ConsentUserAgreementStatusFilterFlag.NotSet, ConsentUserAgreementStatusFilterFlag.Agreed, ConsentUserAgreementStatusFilterFlag.Disagreed,
                                    ConsentUserAgreementStatusFilterFlag.Expired, ConsentUserAgreementStatusFilterFlag.NotExpired };

            // Each listed flag present in status is queried on its own, so Agreed|Expired returns
            // all agreed entries plus all expired ones, not only the expired agreed entries.
            foreach (var s in statuses)
            {
                if ((status & s) == s)
                {
                    result.AddRange(aic.GetConsentUserAgreementsByFilter(s));
                }
            }

            // Distinct drops entries that matched more than one flag, judged by the default
            // equality of ConsentUserAgreementData.
            result = result.Distinct().ToList();
            return result;
        }

        public static IList<ConsentUserAgreementData> GetConsentUserAgreementsByFilter(this IApplicationInstanceCache aic, ConsentUserAgreementStatusFilterFlag status)
        {
            // NoFilter, and a request for both Expired and NotExpired at once, both return an
            // empty list rather than every agreement.
            if (status == ConsentUserAgreementStatusFilterFlag.NoFilter || (status & (ConsentUserAgreementStatusFilterFlag.Expired | ConsentUserAgreementStatusFilterFlag.NotExpired)) == (ConsentUserAgreementStatusFilterFlag.Expired | ConsentUserAgreementStatusFilterFlag.NotExpired))
            {
                return new List<ConsentUserAgreementData>();
            }

            IList<ConsentUserAgreementData> result;
            bool hasStatusCondition = false;
            // When status contains every bit of AllStates, all agreements are taken without
            // checking their state.
            if ((status & ConsentUserAgreementStatusFilterFlag.AllStates) == ConsentUserAgreementStatusFilterFlag.AllStates)
            {
                result = aic.ConsentUserAgreements.Values.ToList();
                hasStatusCondition = true;
            }
            else
            {
                // Each selected state appends its matching entries; an entry has a single Status,
                // so it can match at most one of these filters and concatenation adds no
                // duplicates.
                var list = new List<ConsentUserAgreementData>().AsEnumerable();

                if ((status & ConsentUserAgreementStatusFilterFlag.NotSet) == ConsentUserAgreementStatusFilterFlag.NotSet)
                {
                    list = list.Concat(aic.ConsentUserAgreements.Values.Where(c => c.Status == ConsentStatus.NotSet));
                    hasStatusCondition = true;
                }

                if ((status & ConsentUserAgreementStatusFilterFlag.Disagreed) == ConsentUserAgreementStatusFilterFlag.Disagreed)
                {
                    list = list.Concat(aic.ConsentUserAgreements.Values.Where(c => c.Status == ConsentStatus.Disagreed));
                    hasStatusCondition = true;
                }

                if ((status & ConsentUserAgreementStatusFilterFlag.Agreed) == ConsentUserAgreementStatusFilterFlag.Agreed)
                {
                    list = list.Concat(aic.ConsentUserAgreements.Values.Where(c => c.Status == ConsentStatus.Agreed));
                    hasStatusCondition = true;
                }
                result = list.ToList();
            }

            // With no state flag given the list is still empty here, so the expiry filter below
            // runs over all agreements; for example, NotExpired alone returns every agreement
            // whose ValidToDate is null or not yet past.
            if (!hasStatusCondition && !result.Any())
            {
                result = aic.ConsentUserAgreements.Values.ToList();
            }

            // Expired keeps only entries whose ValidToDate is already past; an entry with no end
            // date never counts as expired, and the current time is read again for each entry.
            if ((status & ConsentUserAgreementStatusFilterFlag.Expired) == ConsentUserAgreementStatusFilterFlag.Expired)
            {
                result = result.Where(c => c.ValidToDate != null && c.ValidToDate < DateTimeOffset.UtcNow).ToList();
            }
            else if ((status & ConsentUserAgreementStatusFilterFlag.NotExpired) == ConsentUserAgreementStatusFilterFlag.NotExpired)
            {
                result = result.Where(c => c.ValidToDate == null || c.ValidToDate >= DateTimeOffset.UtcNow).ToList();
            }

            return result.ToList();
        }

        public static ConsentUserAgreementData GetConsentUserAgreement(this IApplicationInstanceCache aic, IConsentUserAgreementKey key)
        {
            // Gives null rather than throwing when the key is absent.
            return aic.ConsentUserAgreements.ContainsKey(key) ? aic.ConsentUserAgreements[key] : null;
        }
    }
}
