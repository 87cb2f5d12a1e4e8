/*
 * Collects per-entry timings of cache lookups, split into hits and misses, to estimate how much
 * time caching saves. Callers wrap a lookup in Record(type, name), set IsHit on the returned
 * record and dispose it. Disposal stops a stopwatch and adds the elapsed ticks to the shared
 * CacheEntryStatistics for that key. While disabled, Record returns a shared record that does
 * nothing, so the same using pattern costs no timing. GetCacheStatistics returns copies, and every
 * time is reported in milliseconds from TimeSpan ticks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaRo.Common.Data.Caching
{
    /// <summary>
    /// This class is used to keep track of cache statistics to determine how much time is being gained through caching.
    /// </summary>
    [Serializable]
    public class CacheStatCounter
    {
        /// <summary>
        /// Keyed by "{type full name}#{name}". Entries are dropped only when statistics are
        /// switched on again.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntryStatistics> _cacheStatistics = new ConcurrentDictionary<string, CacheEntryStatistics>();

        private bool _enabled;

        public static CacheStatCounter Instance = new CacheStatCounter();

        public bool Enabled
        {
            set
            {
                // Turning statistics on clears old entries so a new measuring run starts from
                // zero. Turning them off keeps the gathered data readable.
                if (value)
                {
                    _cacheStatistics.Clear();
                }
                _enabled = value;
            }
            get { return _enabled; }
        }

        public IList<CacheEntryStatistics> GetCacheStatistics()
        {
            var result = new List<CacheEntryStatistics>();
            // Each entry is copied along with its hit and miss counters, so later samples do not
            // change the returned list.
            foreach (string key in _cacheStatistics.Keys)
            {
                CacheEntryStatistics entry = _cacheStatistics[key];
                result.Add(new CacheEntryStatistics(entry));
            }
            return result;
        }

        public ICacheStatRecord Record(Type type, string name)
        {
            if (!Enabled)
            {
                return NoCacheStatRecord.Instance;
            }

            string key = $"{type.FullName}#{name}";

            // GetOrAdd lets concurrent first records for the same key share one entry.
            return new TimerCacheStatRecord(_cacheStatistics.GetOrAdd(key, (k) => new CacheEntryStatistics { Key = key }));
        }

        public class SampleCounter
        {
            public int Count { get; set; }

            public long ElapsedTicks { get; set; }

            /// <summary>
            /// For example, 5 samples totalling 50,000 ticks average 10,000 ticks each, which is 1
            /// ms because a millisecond is 10,000 ticks.
            /// </summary>
            public double AverageTime
            {
                get
                {
                    if (Count == 0 || ElapsedTicks == 0)
                    {
                        return 0;
                    }

                    return 1.0 * ElapsedTicks / Count / TimeSpan.TicksPerMillisecond;
                }
            }

            public long MaxTicks { get; set; }

            public double MaxTime { get { return 1.0 * MaxTicks / TimeSpan.TicksPerMillisecond; } }

            public long MinTicks { get; set; }

            public double MinTime { get { return 1.0 * MinTicks / TimeSpan.TicksPerMillisecond; } }

            /// <summary>
            /// The first sample always becomes both the minimum and the maximum, because both are
            /// compared against the sentinels set in the constructor.
            /// </summary>
            public void AddSample(long elapsedTicks)
            {
                Count++;
                ElapsedTicks += elapsedTicks;
                if (elapsedTicks > MaxTicks)
                {
                    MaxTicks = elapsedTicks;
                }

                if (elapsedTicks < MinTicks)
                {
                    MinTicks = elapsedTicks;
                }
            }

            /// <summary>
            /// Until a sample arrives, MaxTime and MinTime report these extreme values rather than
            /// zero.
            /// </summary>
            public SampleCounter()
            {
                MaxTicks = long.MinValue;
                MinTicks = long.MaxValue;
            }

            public SampleCounter(SampleCounter counter)
            {
                if (counter == null)
                {
                    throw new ArgumentNullException(nameof(counter));
                }

                Count = counter.Count;
                ElapsedTicks = counter.ElapsedTicks;
                MaxTicks = counter.MaxTicks;
                MinTicks = counter.MinTicks;
            }
        }

        public class CacheEntryStatistics
        {
            public string Key { get; set; }

            public SampleCounter CacheHits { get; }

            public SampleCounter CacheMisses { get; }

            public double CacheGainPerCent
            {
                get
                {
                    if (CacheHits.Count == 0 || CacheMisses.Count == 0)
                    {
                        return 0;
                    }

                    // The result is a fraction, not a percentage: misses averaging 4 ms and hits
                    // averaging 1 ms give (4 - 1) / 4 = 0.75.
                    return (CacheMisses.AverageTime - CacheHits.AverageTime) / CacheMisses.AverageTime;
                }
            }

            public double CacheGainInTime
            {
                get
                {
                    if (CacheHits.Count == 0 || CacheMisses.Count == 0)
                    {
                        return 0;
                    }

                    // Compares every call being a miss with every call being a hit. For example, 2
                    // misses and 8 hits at 4 ms and 1 ms give 4 × 10 − 1 × 10 = 30 ms.
                    int totalCount = CacheHits.Count + CacheMisses.Count;

                    double uncachedTotalTime = CacheMisses.AverageTime * totalCount;
                    double cachedTotalTime = CacheHits.AverageTime * totalCount;

                    return uncachedTotalTime - cachedTotalTime;
                }
            }

            public double TotalElapsedTime
            {
                get
                {
                    return 1.0 * (CacheHits.ElapsedTicks + CacheMisses.ElapsedTicks) / TimeSpan.TicksPerMillisecond;
                }
            }

            public CacheEntryStatistics()
            {
                CacheMisses = new SampleCounter();
                CacheHits = new SampleCounter();
            }

            public CacheEntryStatistics(CacheEntryStatistics entry)
            {
                if (entry == null)
                {
                    throw new ArgumentNullException(nameof(entry));
                }
                Key = entry.Key;
                CacheHits = new SampleCounter(entry.CacheHits);
                CacheMisses = new SampleCounter(entry.CacheMisses);
            }
        }

        public interface ICacheStatRecord : IDisposable
        {
            bool IsHit { get; set; }
        }

        /// <summary>
        /// This is the shared record returned while disabled; its IsHit is stored but Dispose
        /// records nothing.
        /// </summary>
        private class NoCacheStatRecord : ICacheStatRecord
        {
            public static readonly NoCacheStatRecord Instance = new NoCacheStatRecord();

            private NoCacheStatRecord()
            {
            }

            bool ICacheStatRecord.IsHit { get; set; }

            void IDisposable.Dispose()
            {
                // nothing to do
            }
        }

        private class TimerCacheStatRecord : ICacheStatRecord
        {
            private Stopwatch _stopwatch;
            private readonly CacheEntryStatistics _cacheEntryStatistics;

            public TimerCacheStatRecord(CacheEntryStatistics cacheEntryStatistics)
            {
                _cacheEntryStatistics = cacheEntryStatistics;
                _stopwatch = new Stopwatch();
                _stopwatch.Start();
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                // A record whose IsHit was never set counts as a miss, so callers must mark hits
                // explicitly.
                if (IsHit)
                {
                    // Elapsed.Ticks are TimeSpan ticks, matching the divisor used by the
                    // statistics.
                    _cacheEntryStatistics.CacheHits.AddSample(_stopwatch.Elapsed.Ticks);
                }
                else
                {
                    _cacheEntryStatistics.CacheMisses.AddSample(_stopwatch.Elapsed.Ticks);
                }

                _stopwatch = null;
            }

            public bool IsHit { get; set; }
        }
    }
}
