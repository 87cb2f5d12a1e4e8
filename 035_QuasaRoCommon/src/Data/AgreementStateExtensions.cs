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

        /// <summary>
        /// Disagreed, expired or removed is Invalid; otherwise not agreed (awaiting) is NotSet, and
        /// agreed is Valid, or ValidButSoonInvalid when it expires soon.
        /// </summary>
        public static AgreementSymbolStates GetAgreementSymbolState(this AgreementState state)
        {
            if ((state & (AgreementState.Disagreed | AgreementState.Expired | AgreementState.Removed)) != 0)
            {
                return AgreementSymbolStates.Invalid;
            }
            if ((state & AgreementState.Agreed) == 0)
            {
                return AgreementSymbolStates.NotSet;
            }
            return (state & AgreementState.SoonExpired) != 0 ? AgreementSymbolStates.ValidButSoonInvalid : AgreementSymbolStates.Valid;
        }
    }
}
