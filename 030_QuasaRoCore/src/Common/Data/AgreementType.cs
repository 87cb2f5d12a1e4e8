namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The agreement type.
    /// </summary>
    public enum AgreementType
    {
        /// <summary>
        /// The digital consent.
        /// </summary>
        DigitalConsent = 0,

        /// <summary>
        /// The consent.
        /// </summary>
        Consent = 1,

        /// <summary>
        /// The agreement.
        /// </summary>
        Agreement = 2,

        /// <summary>
        /// The legal obligation.
        /// </summary>
        LegalObligation = 3,

        /// <summary>
        /// The protect the registrants vital interests.
        /// </summary>
        ProtectRegistrantsVitalInterests = 4,

        /// <summary>
        /// The public interest.
        /// </summary>
        PublicInterest = 5,

        /// <summary>
        /// The legitimate interest.
        /// </summary>
        LegitimateInterest = 6
    }
}
