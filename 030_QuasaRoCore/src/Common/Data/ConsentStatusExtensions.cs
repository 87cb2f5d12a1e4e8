/*
 * Maps a ConsentStatus value to the matching AgreementState.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Data
{
    public static class ConsentStatusExtensions
    {
        public static AgreementState ToAgreementState(this ConsentStatus consentStatus)
        {
            switch (consentStatus)
            {
                // NotSet has no state of the same name and maps to Awaiting.
                case ConsentStatus.NotSet:
                    return AgreementState.Awaiting;
                case ConsentStatus.Agreed:
                    return AgreementState.Agreed;
                case ConsentStatus.Disagreed:
                    return AgreementState.Disagreed;
            }

            // Any value outside the three cases, such as an integer cast to the enum, ends up
            // here.
            throw new NotImplementedException($"Conversion from ConsentStatus {consentStatus} is not implemented");
        }
    }
}
