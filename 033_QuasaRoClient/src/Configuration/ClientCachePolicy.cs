/*
 * Describes a cache lifetime as a duration in minutes plus an expiration kind. It exposes the
 * lifetime as a sliding timespan and an absolute time; whichever kind is not selected returns its
 * "no expiration" sentinel.
 */
using System;

namespace QuasaRo.Client.Configuration
{
    public class ClientCachePolicy
    {
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        /// <summary>
        /// Minutes. For example, 30 with Sliding gives a 30-minute SlidingExpiration and
        /// DateTime.MaxValue for AbsoluteExpiration.
        /// </summary>
        public int Duration { get; set; }
        public ClientCacheExpirations Expiration { get; set; }

        /// <summary>
        /// Sliding window expiration timespan
        /// </summary>
        public TimeSpan SlidingExpiration => Expiration == ClientCacheExpirations.Sliding ? TimeSpan.FromMinutes(Duration) : NoSlidingExpiration;

        /// <summary>
        /// Absolute expiration datetime
        /// </summary>
        public DateTime AbsoluteExpiration => Expiration == ClientCacheExpirations.Absolute ? DateTime.Now.AddMinutes(Duration) : NoAbsoluteExpiration;

        public ClientCachePolicy()
        {
        }

        public ClientCachePolicy(int duration, ClientCacheExpirations expiration)
        {
            Duration = duration;
            Expiration = expiration;
        }
    }
}
