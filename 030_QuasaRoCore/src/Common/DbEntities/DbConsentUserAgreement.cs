/*
 * Joins a consent user to a consent agreement with the consent status, the validity end and the
 * creation time. It produces either a full ConsentUserAgreement with its agreement converted, or a
 * flatter ConsentUserAgreementData with the agreement and user names.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbConsentUserAgreement
    {
        public int ConsentUserId { get; set; }
        public int ConsentAgreementId { get; set; }
        public ConsentStatus Status { get; set; }
        public DateTimeOffset? ValidToDate { get; set; }
        public DateTimeOffset DateCreated { get; set; }

        public DbConsentAgreement ConsentAgreement { get; set; }
        public DbConsentUser ConsentUser { get; set; }

        public ConsentUserAgreement ToConsentUserAgreement()
        {
            // A null ConsentAgreement gives a null ConsentAgreement on the result instead of
            // throwing.
            return new ConsentUserAgreement
            {
                ConsentAgreementId = ConsentAgreementId,
                ConsentUserId = ConsentUserId,
                Status = Status,
                ValidToDate = ValidToDate,
                DateCreated = DateCreated,
                ConsentAgreement = ConsentAgreement?.ToConsentAgreement()
            };
        }

        public ConsentUserAgreementData ToConsentUserAgreementData()
        {
            // Null navigation properties are tolerated: a null agreement gives a null name and
            // Archived false, and a null user gives a name of a single space, because both halves
            // of the interpolation become empty.
            return new ConsentUserAgreementData
            {
                ConsentAgreementId = ConsentAgreementId,
                ConsentUserId = ConsentUserId,
                Status = Status,
                ValidToDate = ValidToDate,
                DateCreated = DateCreated,
                ConsentAgreementName = ConsentAgreement?.Name,
                ConsentUserName = $"{ConsentUser?.FirstName} {ConsentUser?.LastName}",
                Archived = ConsentAgreement?.Archived ?? false
            };
        }
    }
}
