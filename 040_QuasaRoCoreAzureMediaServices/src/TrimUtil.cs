/*
 * Clamps a trim range to a clip's length and drops it when too little remains.
 */
namespace QuasaRo.Core.AzureMediaServices
{
    using QuasaRo.Common.Data.Effects;
    using System;

    public static class TrimUtil
    {
        /// <summary>
        /// Example: a trim from -1 to 20 on a 12-second clip with minLength 2 becomes 0 to 12; a
        /// trim from 10 to 20 with minLength 3 gives null, because 10 + 3 &gt; 12.
        /// </summary>
        public static TrimEffect AdjustTrimEffectForDuration(TrimEffect trim, double duration, double minLength)
        {
            if (trim == null)
            {
                return null;
            }

            var trimStart = Math.Max(0, trim.Start);
            var trimStop = Math.Min(trim.Stop, duration);
            if (trimStart + minLength > trimStop)
            {
                return null; // Duration is too short
            }

            return new TrimEffect(trimStart, trimStop);
        }
    }
}
