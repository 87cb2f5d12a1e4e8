/*
 * Links a consent user to a consent agreement and holds the status, expiry, creation date and
 * display names for that link. Clone goes through the copy constructor, so both give the same
 * property-by-property copy, and a null source there throws ArgumentNullException.
 * ConsentUserAgreementDataExtensions derives expiry and agreement states from Status and
 * ValidToDate.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// The camel-case naming strategy writes, for example, ConsentUserId as consentUserId in JSON.
    /// </summary>
    [Serializable]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentUserAgreementData : IConsentUserAgreementKey, ICloneable
    {
        public ConsentUserAgreementData()
        {
        }

        public ConsentUserAgreementData(ConsentUserAgreementData consentUserAgreementData)
        {
            // Guard clause
            if (consentUserAgreementData == null)
            {
                throw new ArgumentNullException(nameof(consentUserAgreementData));
            }

            this.ConsentUserId = consentUserAgreementData.ConsentUserId;
            this.ConsentAgreementId = consentUserAgreementData.ConsentAgreementId;
            this.ValidToDate = consentUserAgreementData.ValidToDate;
            this.DateCreated = consentUserAgreementData.DateCreated;
            this.Status = consentUserAgreementData.Status;
            this.ConsentUserName = consentUserAgreementData.ConsentUserName;
            this.ConsentAgreementName = consentUserAgreementData.ConsentAgreementName;
            this.Archived = consentUserAgreementData.Archived;
        }

        public int ConsentUserId
        {
            get;
            set;
        }

        public int ConsentAgreementId
        {
            get;
            set;
        }

        public DateTimeOffset? ValidToDate
        {
            get;
            set;
        }

        /// <summary>
        /// Not nullable, unlike ValidToDate, so an unset value is default(DateTimeOffset).
        /// </summary>
        public DateTimeOffset DateCreated
        {
            get;
            set;
        }

        public string ConsentAgreementName
        {
            get;
            set;
        }

        public string ConsentUserName
        {
            get;
            set;
        }

        public ConsentStatus Status
        {
            get;
            set;
        }

        public bool Archived { get; set; }

        /// <summary>
        /// Returns object because ICloneable requires it, so callers cast the result back to
        /// ConsentUserAgreementData.
        /// </summary>
        public object Clone()
        {
            return new ConsentUserAgreementData(this);
        }
    }
}
