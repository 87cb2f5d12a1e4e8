/*
 * Maps each LegalBasis to the AgreementType of the same name.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Data
{
    public static class LegalBasisExtensions
    {
        /// <summary>
        /// Six members are mapped one to one by name. Any other value, such as a newly added
        /// LegalBasis member or a cast integer, reaches the default branch and throws
        /// NotImplementedException, so a new enum member needs a case here.
        /// </summary>
        public static AgreementType ToAgreementType(this LegalBasis legalBasis)
        {
            AgreementType type;
            switch (legalBasis)
            {
                case LegalBasis.Agreement:
                    type = AgreementType.Agreement;
                    break;
                case LegalBasis.Consent:
                    type = AgreementType.Consent;
                    break;
                case LegalBasis.LegalObligation:
                    type = AgreementType.LegalObligation;
                    break;
                case LegalBasis.LegitimateInterest:
                    type = AgreementType.LegitimateInterest;
                    break;
                case LegalBasis.ProtectRegistrantsVitalInterests:
                    type = AgreementType.ProtectRegistrantsVitalInterests;
                    break;
                case LegalBasis.PublicInterest:
                    type = AgreementType.PublicInterest;
                    break;
                default:
                    // The message includes the unmapped value so the failing input can be
                    // identified.
                    throw new NotImplementedException($"Conversion from LegalBasis {legalBasis} is not implemented");
            }
            return type;
        }
    }
}
