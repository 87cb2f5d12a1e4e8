using System;

namespace QuasaRo.Common.Data
{
    [Obsolete("Use AgreementState.AdjustByExpiration instead")]
    public static class ValidToDateStatusUtil
    {
        /// <summary>
        /// Expired when the date has passed, SoonExpired within <see cref="AgreementStateExtensions.SoonSpan"/>,
        /// else (or without a date) Valid.
        /// </summary>
        public static ValidToDateStatus Parse(DateTime? validToDate)
        {
            var state = AgreementState.Agreed.AdjustByExpiration(validToDate);
            if ((state & AgreementState.Expired) != 0)
            {
                return ValidToDateStatus.Expired;
            }
            return (state & AgreementState.SoonExpired) != 0 ? ValidToDateStatus.SoonExpired : ValidToDateStatus.Valid;
        }
    }
}
