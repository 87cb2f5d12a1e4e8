using System;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The consent user agreement status filter flag.
    /// </summary>
    [Flags]
    public enum ConsentUserAgreementStatusFilterFlag
    {
        /// <summary>
        /// The none.
        /// </summary>
        None = 0,

        /// <summary>
        /// The not set.
        /// </summary>
        NotSet = 1,

        /// <summary>
        /// The disagreed.
        /// </summary>
        Disagreed = 2,

        /// <summary>
        /// The agreed.
        /// </summary>
        Agreed = 4,

        /// <summary>
        /// The expired.
        /// </summary>
        Expired = 8,

        /// <summary>
        /// The not expired.
        /// </summary>
        NotExpired = 16,

        /// <summary>
        /// The no associated consent user agreement.
        /// </summary>
        NoAssociatedConsentUserAgreement = 32,

        /// <summary>
        /// The soon expired.  
        /// </summary>
        SoonExpired = 64,

        /// <summary>
        /// The valid.
        /// </summary>
        Valid = Agreed | NotExpired,

        /// <summary>
        /// The invalid.
        /// </summary>
        Invalid = Disagreed | Expired,

        /// <summary>
        /// The all states.
        /// </summary>
        AllStates = Agreed | Disagreed | NotSet,

        // Names of later versions for the same filters.
        NoFilter = None,
        WaitingForUserAccept = NotSet,
        Rejected = Disagreed,
        Accepted = Agreed,
        WithoutConsent = NoAssociatedConsentUserAgreement,
        AnyConsentUserAgreement = AllStates | Expired, // the consent report's expired consents
        AnySetConsent = NotSet,
        AnyEnabledWithNotGiven = Disagreed,
        WaitingForUserAcceptNewVersion = 128

    }
}
