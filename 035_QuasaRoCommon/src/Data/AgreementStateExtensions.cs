using System;

namespace QuasaRo.Common.Data
{
    public static class AgreementStateExtensions
    {
        /// <summary>
        /// An agreement whose valid-to date falls within this span from now expires soon.
        /// </summary>
        public static readonly TimeSpan SoonSpan = TimeSpan.FromDays(30);

        /// <summary>
        /// Replaces the expiry flags of state by what validToDate gives now: Expired when it has
        /// passed, SoonExpired when it falls within <see cref="SoonSpan"/>, neither when it is
        /// later or null. E.g. Agreed with a date passed yesterday gives AgreedButExpired.
        /// </summary>
        public static AgreementState AdjustByExpiration(this AgreementState state, DateTime? validToDate)
        {
            state &= ~(AgreementState.Expired | AgreementState.SoonExpired);
            if (!validToDate.HasValue)
            {
                return state;
            }
            var validTo = validToDate.Value.Kind == DateTimeKind.Local ? validToDate.Value.ToUniversalTime() : validToDate.Value;
            var now = DateTime.UtcNow;
            if (validTo < now)
            {
                return state | AgreementState.Expired;
            }
            if (validTo < now.Add(SoonSpan))
            {
                return state | AgreementState.SoonExpired;
            }
            return state;
        }

        public static AgreementState AdjustByExpiration(this AgreementState state, DateTimeOffset? validToDate)
        {
            return state.AdjustByExpiration(validToDate?.UtcDateTime);
        }
    }
}
