/*
 * Implements the out-of-process object cache on Redis through one RedisConnectionHelper, whose
 * retry and reconnect logic covers every call. Reads record hits and misses in CacheStatCounter.
 * Get-or-create calls fall back to the factory whenever Redis fails, so callers still get a value.
 * Expiry is a Redis key TTL set after each write: an absolute time wins, and a sliding window is
 * applied only without one and renewed on every read through the get-or-create path.
 */
using System;
using System.Threading.Tasks;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.Logging;
using StackExchange.Redis;

namespace QuasaRo.Core.Platform {
    public class RedisObjectCache : IOutOfProcessObjectCache {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RedisObjectCache));
        private readonly RedisConnectionHelper _helper;

        public RedisObjectCache() : this(null) { }
        public RedisObjectCache(RedisConnectionHelper helper) {
            // A null helper builds one from the named connection string, which throws when none is
            // configured.
            _helper = helper ?? new RedisConnectionHelper();
        }

        public void Remove(string name) {
            try {
                _helper.KeyDelete(name);
            } catch(TimeoutException ex) {
                Log.Error("Timeout exception occured while retrieving redis cache with key '" + name + "'", ex as RedisTimeoutException ?? ex);
                throw;
            }
        }

        /// <summary>
        /// Both expiry arguments are taken as given. An absolute time other than the no-expiry
        /// marker wins; otherwise a sliding span becomes a fixed TTL of now plus the span, e.g. 10
        /// minutes gives expiry at UtcNow + 10 minutes.
        /// </summary>
        public void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value) {
            try {
                _helper.Set(name, value);
            } catch(TimeoutException ex) {
                Log.Error("Timeout exception occured while retrieving redis cache with key '" + name + "'", ex as RedisTimeoutException ?? ex);
                throw;
            }

            if(absoluteExpiration != CacheHelper.NoAbsoluteExpiration) {
                // Runs after the write, so the key briefly exists without a TTL, and a KeyExpire
                // failure propagates with the value already stored.
                _helper.KeyExpire(name, absoluteExpiration.ToUniversalTime());
            } else if(slidingExpiration != CacheHelper.NoSlidingExpiration) {
                _helper.KeyExpire(name, DateTime.UtcNow.Add(slidingExpiration).ToUniversalTime());
            }
        }

        public void RemoveStartsWith(string value) {
            // Without any connected endpoint, the call returns quietly and deletes nothing.
            if(!_helper.IsPreferredServer()) {
                return;
            }
            var args = new RedisValue[] { value + "*" };

            try {
                // The script runs KEYS with the pattern and deletes in batches of 5000, e.g. 12000
                // matches give deletes for 1–5000, 5001–10000 and 10001–12000; it returns the
                // matched key names.
                _helper.ScriptEvaluate(@"
local keys = redis.call('keys', ARGV[1])
for i=1,#keys,5000 do
  redis.call('del', unpack(keys, i, math.min(i+4999, #keys)))
end
return keys
", null, args);
            } catch(TimeoutException ex) {
                Log.Error("Timeout exception occured while removing redis cache that starts with '" + value + "'", ex as RedisTimeoutException ?? ex);
                throw;
            }
        }

        /// <summary>
        /// Always returns true, since every path yields a value from the cache or from
        /// createAction. A hit skips the factory; a miss creates, stores and sets any absolute
        /// expiry. Both then continue to the sliding expiry step.
        /// </summary>
        public bool TryGetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction, out T value) {
            var hit = false;
            // Disposing the record at the end of the using block is what completes the statistic
            // for this lookup.
            using(var statRecord = CacheStatCounter.Instance.Record(GetType(), name)) {
                try {
                    if(_helper.TryGet<T>(name, out value)) {
                        hit = statRecord.IsHit = true;

                    }
                } catch(Exception ex) {
                    statRecord.IsHit = false;
                    Log.Warn("Exception occured while retrieving redis cache  with key '" + name + "'. Ignoring cache.", ex);
                    // A failed read calls the factory but stores nothing, so the next call hits
                    // Redis again.
                    value = createAction();
                    return true;
                }
            }
            if(!hit) {
                value = createAction();
                try {
                    _helper.Set(name, value);
                } catch(Exception ex) {
                    Log.Warn("Failed to Set cache with key '" + name + "'. Set ignored", ex);
                    // When the store fails, no expiry is attempted, since the key may not exist.
                    return true;
                }
                // Null values skip the absolute expiry and, below, the sliding one as well.
                if(value != null) {
                    var absoluteExpiration = CacheHelper.NoAbsoluteExpiration;
                    if(absoluteExpirationFunc != null) {
                        absoluteExpiration = absoluteExpirationFunc(value);
                    }
                    if(absoluteExpiration != CacheHelper.NoAbsoluteExpiration) {
                        try {
                            _helper.KeyExpire(name, absoluteExpiration.ToUniversalTime());
                        } catch(Exception ex) {
                            Log.Error("Failed to Set absolute Expire for cache with key '" + name + "'", ex);
                            return true;
                        }
                    }
                }
            }
            if(value == null) {
                return true;
            }

            var slidingExpiration = CacheHelper.NoSlidingExpiration;
            if(slidingExpirationFunc != null) {
                slidingExpiration = slidingExpirationFunc(value);
            }
            // Sliding expiry applies only when no absolute expiry is in force.
            // absoluteExpirationFunc is called a second time here, so it should give the same
            // answer for the same value.
            if(slidingExpiration == CacheHelper.NoSlidingExpiration || (absoluteExpirationFunc != null && absoluteExpirationFunc(value) != CacheHelper.NoAbsoluteExpiration)) {
                return true;
            }

            try {
                // Reached on hits too, so each successful read pushes the TTL out by the sliding
                // span again.
                _helper.KeyExpire(name, DateTime.UtcNow.Add(slidingExpiration).ToUniversalTime());
            } catch(Exception ex) {
                Log.Error("Failed to Set sliding Expire for cache with key '" + name + "'", ex);
            }
            return true;
        }

        public T GetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction) {
            T value;
            TryGetOrCreate(name, slidingExpirationFunc, absoluteExpirationFunc, createAction, out value);
            return value;
        }

        /// <summary>
        /// Mirrors TryGetOrCreate with an awaited factory and returns the value directly. The
        /// factory runs outside the stat record's using block, so its time is not counted.
        /// </summary>
        public async Task<T> GetOrCreateAsync<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<Task<T>> createAction) {
            var hit = false;
            T value;
            using(var record = CacheStatCounter.Instance.Record(GetType(), name)) {
                try {
                    if(_helper.TryGet<T>(name, out value)) {
                        hit = record.IsHit = true;
                    }
                } catch(Exception ex) {
                    record.IsHit = false;
                    Log.Warn("Exception occurred while retrieving redis cache  with key '" + name + "'. Ignoring cache.", ex);
                    value = await createAction().ConfigureAwait(false);
                    return value;
                }
            }
            if(!hit) {
                value = await createAction().ConfigureAwait(false);
                try {
                    _helper.Set(name, value);
                } catch(Exception ex) {
                    Log.Warn("Failed to Set cache with key '" + name + "'. Set ignored", ex);
                    return value;
                }
                if(value != null) {
                    var absoluteExpiration = CacheHelper.NoAbsoluteExpiration;
                    if(absoluteExpirationFunc != null) {
                        absoluteExpiration = absoluteExpirationFunc(value);
                    }
                    if(absoluteExpiration != CacheHelper.NoAbsoluteExpiration) {
                        try {
                            _helper.KeyExpire(name, absoluteExpiration.ToUniversalTime());
                        } catch(Exception ex) {
                            Log.Error("Failed to Set absolute Expire for cache with key '" + name + "'", ex);
                            return value;
                        }
                    }
                }
            }
            // Returns default(T) instead of the null value itself, which only differs for nullable
            // value types.
            if(value == null) {
                return default(T);
            }
            var slidingExpiration = CacheHelper.NoSlidingExpiration;
            if(slidingExpirationFunc != null) {
                slidingExpiration = slidingExpirationFunc(value);
            }
            if(slidingExpiration == CacheHelper.NoSlidingExpiration || (absoluteExpirationFunc != null && absoluteExpirationFunc(value) != CacheHelper.NoAbsoluteExpiration)) {
                return value;
            }

            try {
                _helper.KeyExpire(name, DateTime.UtcNow.Add(slidingExpiration).ToUniversalTime());
            } catch(Exception ex) {
                Log.Error("Failed to Set sliding Expire for cache with key '" + name + "'", ex);
            }
            return value;
        }

        /// <summary>
        /// Redis errors are logged and reported as a miss, so callers cannot tell a failure from an
        /// absent key.
        /// </summary>
        public bool TryGet(string name, out object value) {
            using(var record = CacheStatCounter.Instance.Record(GetType(), name)) {
                try {
                    if(_helper.TryGet<object>(name, out value)) {
                        record.IsHit = true;
                        return true;
                    }
                } catch(Exception ex) {
                    record.IsHit = false;
                    Log.Error("Exception occured while retrieving redis cache  with key '" + name + "'", ex);
                }
            }
            value = null;
            return false;
        }

        public object Get(string name) {
            object val;
            TryGet(name, out val);
            return val;
        }

        /// <summary>
        /// With a connection string, it opens and disposes a separate multiplexer that bypasses the
        /// helper; without one, it checks the shared connection through the retry path. A failure
        /// to connect surfaces as an exception from Connect or InvokeRedis.
        /// </summary>
        public void TestConnection(string connectionString = null) {
            if(connectionString != null) {
                using(var connectionMultiplexer = ConnectionMultiplexer.Connect(connectionString)) {
                    if(connectionMultiplexer.GetDatabase() == null) {
                        throw new QuasaRoCoreException("No connection to redis detected. ConnectionMultiplexer.GetDatabase() returns null");
                    }
                }
            } else {
                _helper.InvokeRedis((con) => {
                    if(con.GetDatabase() == null) {
                        throw new QuasaRoCoreException("No connection to redis detected. ConnectionMultiplexer.GetDatabase() returns null");
                    }
                    return true;
                });
            }
        }

        /// <summary>
        /// Builds a text report of the server URL, the multiplexer's own string form and its
        /// connection state, followed by the raw output of the Redis INFO command.
        /// </summary>
        public string GetInfo() {
            return _helper.InvokeRedis((con) => {
                                                            var redisResult = con.GetDatabase().ScriptEvaluate("return redis.call('INFO')");
                                                            return $@"# Connection
Url: {_helper.GetRedisServerUrl()}
Connection: {con}
IsConnected: {con.IsConnected}

{redisResult}";
                                                        });
        }
    }
}
