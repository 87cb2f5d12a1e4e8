/*
 * Turns one user-agreement record into filter flags: one flag for the consent status and, when an
 * expiry date exists, one for expired or not expired.
 */
using System;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Common.Data
{
    public static class ConsentUserDataAgreementExtensions2
    {
        /// <summary>
        /// A null record yields None. A status outside the three known values throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ConsentUserAgreementStatusFilterFlag GetFilterStatus(this ConsentUserAgreementData cua)
        {
            var flags = ConsentUserAgreementStatusFilterFlag.None;
            if (cua == null)
            {
                return flags;
            }

            flags =
                flags |
                cua.Status switch
                {
                    ConsentStatus.NotSet => ConsentUserAgreementStatusFilterFlag.NotSet,
                    ConsentStatus.Agreed => ConsentUserAgreementStatusFilterFlag.Agreed,
                    ConsentStatus.Disagreed => ConsentUserAgreementStatusFilterFlag.Disagreed,
                    _ => throw new ArgumentOutOfRangeException($"Support for ConsentStatus {cua.Status} is not supported")
                };

            // With no expiry neither flag is set. A date exactly equal to now counts as
            // NotExpired. Example: Agreed with yesterday's date gives Agreed | Expired.
            if (cua.ValidToDate != null)
            {
                flags |= cua.ValidToDate < DateTimeOffset.UtcNow
                        ? ConsentUserAgreementStatusFilterFlag.Expired
                        : ConsentUserAgreementStatusFilterFlag.NotExpired;
            }

            return flags;
        }
    }
}
