/*
 * Equality over the pair of user id and agreement id, so any two IConsentUserAgreementKey
 * instances with the same two ids count as the same key, whatever their concrete types. It is
 * reached through the single Default instance.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Data
{
    public class ConsentUserAgreementKeyComparer : IEqualityComparer<IConsentUserAgreementKey>
    {
        public static readonly IEqualityComparer<IConsentUserAgreementKey> Default = new ConsentUserAgreementKeyComparer();

        private ConsentUserAgreementKeyComparer()
        {
        }

        public bool Equals(IConsentUserAgreementKey x, IConsentUserAgreementKey y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null)
            {
                return false;
            }

            if (y is null)
            {
                return false;
            }

            return x.ConsentUserId == y.ConsentUserId && x.ConsentAgreementId == y.ConsentAgreementId;
        }

        public int GetHashCode(IConsentUserAgreementKey obj)
        {
            unchecked
            {
                // Multiplying before the XOR spreads the two ids apart. For user 2 and agreement 5
                // this gives 794 ^ 5 = 799. unchecked lets large ids wrap instead of throwing.
                return obj.ConsentUserId * 397 ^ obj.ConsentAgreementId;
            }
        }
    }
}
