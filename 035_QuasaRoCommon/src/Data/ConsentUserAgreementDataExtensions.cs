/*
 * Maps a user's consent record to display states by combining its Status with its ValidToDate
 * converted to UTC. GetAgreementState picks a base AgreementState for each status and passes the
 * date to AdjustByExpiration. GetAgreementSymbolState builds on that result.
 */
using System;

namespace QuasaRo.Common.Data
{
    public static class ConsentUserAgreementDataExtensions
    {
        [Obsolete("Use GetValidToDateStatus instead")]
        public static ValidToDateStatus GetValidToDateStatus(this ConsentUserAgreementData consentData)
        {
            // By status: NotSet returns the parsed date status unless it is Valid, in which case
            // it returns SoonExpired. Disagreed always gives Expired, Agreed turns a parsed
            // SoonExpired into Valid, and any other status gives SoonExpired. Example: Agreed with
            // Parse giving SoonExpired returns Valid.
            switch (consentData.Status)
            {
                case ConsentStatus.NotSet:
                    // When there is no ValidToDate, null is passed to Parse.
                    ValidToDateStatus status = ValidToDateStatusUtil.Parse(consentData.ValidToDate?.UtcDateTime);

                    if (status != ValidToDateStatus.Valid)
                    {
                        return status;
                    }

                    // User has not given any answer
                    return ValidToDateStatus.SoonExpired;
                case ConsentStatus.Disagreed:
                    return ValidToDateStatus.Expired;
                case ConsentStatus.Agreed:
                    status = ValidToDateStatusUtil.Parse(consentData.ValidToDate?.UtcDateTime);
                   
                    if (status == ValidToDateStatus.SoonExpired)
                    {
                        status = ValidToDateStatus.Valid;
                    }
                    return status;
                default:
                    return ValidToDateStatus.SoonExpired;
            }
        }

        public static AgreementState GetAgreementState(this ConsentUserAgreementData consentData)
        {
            switch (consentData.Status)
            {
                case ConsentStatus.NotSet:
                    return AgreementState.Awaiting.AdjustByExpiration(consentData.ValidToDate?.UtcDateTime);
                case ConsentStatus.Disagreed:
                    return AgreementState.Disagreed.AdjustByExpiration(consentData.ValidToDate?.UtcDateTime);
                case ConsentStatus.Agreed:
                    return AgreementState.Agreed.AdjustByExpiration(consentData.ValidToDate?.UtcDateTime);
                default:
                    // Unknown status values fall back to Awaiting without looking at the date.
                    return AgreementState.Awaiting;
            }
        }

        public static AgreementSymbolStates GetAgreementSymbolState(this ConsentUserAgreementData consentUserAgreementData)
        {
            return GetAgreementState(consentUserAgreementData).GetAgreementSymbolState();
        }
    }
}
