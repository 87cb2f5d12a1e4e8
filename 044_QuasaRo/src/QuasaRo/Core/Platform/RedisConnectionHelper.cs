/*
 * Wraps one lazily created StackExchange.Redis ConnectionMultiplexer and runs every operation
 * through InvokeRedis. InvokeRedis retries timeouts and disposed connections, and it asks
 * ForceReconnect to replace the multiplexer after connection or socket errors. ForceReconnect
 * throttles replacement: errors must persist for ReconnectErrorThreshold, and no two reconnects
 * fall within ReconnectMinFrequency, with the timestamps kept under one lock per instance. The
 * typed helpers all share this retry path, and their values are binary-serialized by
 * RedisExtensions.
 */
using System;
using System.Linq;
using System.Threading;
using QuasaRo.Core.Common.Logging;
using StackExchange.Redis;

namespace QuasaRo.Core.Platform {
    public class RedisConnectionHelper {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RedisConnectionHelper));

        public const string ConnectionStringName = "RedisCache";
        /// <summary>
        /// Total tries per InvokeRedis call, counting the first one.
        /// </summary>
        private const int ATTEMPTS_ALLOWED = 3;
        /// <summary>
        /// Held as ticks so it can be read and written with Interlocked outside the lock; zero
        /// ticks equals DateTimeOffset.MinValue and means never reconnected.
        /// </summary>
        private long _lastReconnectTicks = DateTimeOffset.MinValue.UtcTicks;
        /// <summary>
        /// MinValue means no error is being tracked; it is set on the first ForceReconnect call and
        /// cleared on each reconnect.
        /// </summary>
        private DateTimeOffset _firstError = DateTimeOffset.MinValue;
        private DateTimeOffset _previousError = DateTimeOffset.MinValue;
        private readonly object _reconnectLock;

        /// <summary>
        /// Public fields, so callers can tune both windows per instance before the first error
        /// occurs.
        /// </summary>
        public TimeSpan ReconnectMinFrequency = TimeSpan.FromSeconds(60);
        public TimeSpan ReconnectErrorThreshold = TimeSpan.FromSeconds(30);

        private readonly string _connectionString;
        /// <summary>
        /// Replaced as a whole on reconnect, so callers that already read Connection keep the old
        /// multiplexer.
        /// </summary>
        private Lazy<ConnectionMultiplexer> _lazyConnection;

        public RedisConnectionHelper(string connectionString = null) {
            _reconnectLock = new object();
            // An explicit argument wins over the named connection string, and an empty result
            // throws at construction.
            _connectionString = connectionString ?? QuasaRo.Abstractions.ConnectionStringUtil.GetConnectionString(ConnectionStringName); 
            if(String.IsNullOrEmpty(_connectionString)) {
                throw new ArgumentNullException("connectionString", "You must supply a connection string or configure a connection string named "+ConnectionStringName);
            }
            // Nothing connects here; the first read of Connection calls InitConnection.
            _lazyConnection = CreateMultiplexer();
        }

        /// <summary>
        /// Restores the never-reconnected, no-error state, so the next ForceReconnect call starts a
        /// fresh error window.
        /// </summary>
        public void ResetErrorTracking() {
            _lastReconnectTicks = DateTimeOffset.MinValue.UtcTicks;
            _firstError = DateTimeOffset.MinValue;
            _previousError = DateTimeOffset.MinValue;
        }

        private Lazy<ConnectionMultiplexer> CreateMultiplexer() {
            return new Lazy<ConnectionMultiplexer>(InitConnection);
        }

        private ConnectionMultiplexer InitConnection() {
            return ConnectionMultiplexer.Connect(ConfigurationOptions.Parse(_connectionString));
        }

        public ConnectionMultiplexer Connection { get { return _lazyConnection.Value; } }

        /// <summary>
        /// Returns the part before the first comma, e.g. "cache1:6379,ssl=true" gives
        /// "cache1:6379"; a string starting with a comma is returned whole.
        /// </summary>
        public string GetRedisServerUrl() {
            var url = _connectionString;
            if(string.IsNullOrEmpty(url)) {
                return null;
            }
            var indexOfComma = url.IndexOf(",", StringComparison.Ordinal);
            if(indexOfComma > 0) {
                url = url.Substring(0, indexOfComma);
            }
            return url;
        }

        /// <summary>
        /// Returns true only when the multiplexer was actually replaced. Example with the default
        /// 30 second threshold: errors at t=0, t=20 and t=35 first record t=0, then refuse because
        /// only 20 seconds have passed since the first error, then reconnect at t=35 since 35 ≥ 30
        /// and the last error was 15 seconds earlier.
        /// </summary>
        public bool ForceReconnect() {
            var utcNow = DateTimeOffset.UtcNow;
            var previousTicks = Interlocked.Read(ref _lastReconnectTicks);
            var previousReconnectTime = new DateTimeOffset(previousTicks, TimeSpan.Zero);
            var elapsedSinceLastReconnect = utcNow - previousReconnectTime;

            // If mulitple threads call ForceReconnect at the same time, we only want to honor one of them.
            if(elapsedSinceLastReconnect <= ReconnectMinFrequency) {
                Log.Debug($"ForceReconnect called too soon. Elapsed {elapsedSinceLastReconnect}. Reconnect: {ReconnectMinFrequency}");
                return false;
            }

            // Update the previous reconnect time
            lock(_reconnectLock) {
                utcNow = DateTimeOffset.UtcNow;
                elapsedSinceLastReconnect = utcNow - previousReconnectTime;

                // The first error only starts the window; a reconnect always needs at least a
                // second call.
                if(_firstError == DateTimeOffset.MinValue) {
                    // We didn't have _any_ errors within 60 seconds
                    _firstError = utcNow;
                    _previousError = utcNow;
                    Log.Debug($"ForceReconnect recorded first error. Do not reconnect this time.");
                    return false;
                }

                if(elapsedSinceLastReconnect < ReconnectMinFrequency) {
                    // Some other thread made it through the check and the lock, so we
                    // shouldn't reconnect now that we're inside the lock. Checking after
                    // the lock because elapsedSinceLastReconnect may have changed prior
                    // to aquiring the lock.
                    Log.Debug($"ForceReconnect called too soon(2). Elapsed {elapsedSinceLastReconnect}. Reconnect: {ReconnectMinFrequency}");
                    return false;
                }

                // Track the error being seen
                var elapsedSinceFirst = utcNow - _firstError;
                var elapsedSinceMostRecent = utcNow - _previousError;

                // We want to see this for about 30 seconds before reconnecting need to be frequently seeing the error over 30 seconds
                bool shouldReconnect = elapsedSinceFirst >= ReconnectErrorThreshold && elapsedSinceMostRecent <= ReconnectErrorThreshold; // Make sure we gap between original failure and now

                // Updated even on refusal, so every call keeps the error window alive.
                _previousError = utcNow;

                if(!shouldReconnect) {
                    Log.Debug($"ForceReconnect will not attempt to reconnect. Elapsed since first {elapsedSinceFirst}, elapsed since most recent {elapsedSinceMostRecent}, reconnect threshold {ReconnectErrorThreshold}");
                    return false;
                }

                // Clearing the window means the next failure after a reconnect starts counting
                // again from zero.
                _firstError = DateTimeOffset.MinValue;
                _previousError = DateTimeOffset.MinValue;

                Log.Debug("Reconnecting");

                var oldMultiplexer = _lazyConnection;
                // Closing forces creation of the old multiplexer's value if it was never created.
                CloseMultiplexer(oldMultiplexer);
                _lazyConnection = CreateMultiplexer();
                // Stored last, so the lock-free check at the top only sees the new time once the
                // replacement is in place.
                Interlocked.Exchange(ref _lastReconnectTicks, utcNow.UtcTicks);

                Log.Debug("Reconnected");

                return true;
            }
        }

        void CloseMultiplexer(Lazy<ConnectionMultiplexer> oldMultiplexer) {
            if(oldMultiplexer != null) {
                try {
                    // Close(true) waits for pending work; its failures are only logged so the
                    // replacement still happens.
                    oldMultiplexer.Value.Close(true);
                } catch(Exception ex) {
                    Log.Debug($"Error closing current multiplexer", ex);
                }
            }
        }

        /// <summary>
        /// Up to three attempts with a 200 ms pause after each failure, the last one included.
        /// Connection and socket errors are retried only when ForceReconnect replaced the
        /// multiplexer; otherwise they are rethrown at once. Other exception types propagate
        /// without retry, and after the final attempt the last caught exception is thrown.
        /// </summary>
        public T InvokeRedis<T>(Func<ConnectionMultiplexer, T> action) {
            var attempt = 0;
            Exception exFinal;
            // Worst case scenario is a timeout on the first two tries and the last one succeeds, otherwise total failure
            do {
                attempt++;
                try {
                    // Reads Connection on every attempt, so a retry uses the multiplexer a
                    // reconnect just installed.
                    return action.Invoke(Connection);
                } catch(TimeoutException ex) {
                    exFinal = ex;
                    Log.Debug($"Timeout occurred. Trying again. Attempt: {attempt}/{ATTEMPTS_ALLOWED}", ex);
                } catch(ObjectDisposedException ex) {
                    exFinal = ex;
                    Log.Debug($"Redis connection has been disposed. Trying again. Attempt: {attempt}/{ATTEMPTS_ALLOWED}", ex);
                } catch(RedisConnectionException ex) {
                    exFinal = ex;
                    Log.Warn($"Redis connection exception, trying to fore reconnect Attempt: {attempt}/{ATTEMPTS_ALLOWED}", ex);
                    if (!ForceReconnect()) throw;
                } catch(System.Net.Sockets.SocketException ex) {
                    exFinal = ex;
                    Log.Warn($"Socket exception, trying to fore reconnect Attempt: {attempt}/{ATTEMPTS_ALLOWED}", ex);
                    if (!ForceReconnect()) throw;
                }

                System.Threading.Thread.Sleep(200); //wait a short amount
            } while(attempt < ATTEMPTS_ALLOWED);

            Log.Warn($"Failed to invoke redis after {attempt} attempts.", exFinal);
            throw exFinal;
        }

        /// <summary>
        /// The lambda writes into the captured cachedValue, so a retried attempt overwrites the
        /// result of an earlier failed one.
        /// </summary>
        public bool TryGet<T>(string key, out T value) {
            T cachedValue = default(T);
            var ret = InvokeRedis((con) => {
                var db = con.GetDatabase();
                return db.TryGet<T>(key, out cachedValue);
            });
            value = cachedValue;
            return ret;
        }

        public void KeyExpire(string key, DateTime? expiry) {
            InvokeRedis((con) => {
                var db = con.GetDatabase();
                db.KeyExpire(key, expiry);
                return true;
            });
        }

        public void Set(string key, object value) {
            InvokeRedis((con) => {
                con.GetDatabase().Set(key, value);
                return true;
            });
        }

        public void KeyDelete(string key) {
            InvokeRedis((con) => {
                con.GetDatabase().KeyDelete(key);
                return true;
            });
        }

        public bool IsPreferredServer() {
            return InvokeRedis((con) => GetPreferredServer(con) != null);
        }

        /// <summary>
        /// Prefers the first connected replica; with none, the last connected primary in endpoint
        /// order; with no connected server, null.
        /// </summary>
        private static IServer GetPreferredServer(ConnectionMultiplexer con) {
            IServer serverToUse = null;
            var endpoints = con.GetEndPoints();
            for(var i = 0; i < endpoints.Length; i++) {
                var ep = endpoints[i];
                var server = con.GetServer(ep);

                if(server.IsSlave && server.IsConnected) {
                    serverToUse = server;
                    break;
                } else if(!server.IsSlave && server.IsConnected) {
                    serverToUse = server;
                    //don't break, since a slave is prefered
                }
            }
            return serverToUse;
        }

        public RedisResult ScriptEvaluate(string script, RedisKey[] keys = null, RedisValue[] values = null, CommandFlags flags = CommandFlags.None) {
            return InvokeRedis((con) => {
                var db = con.GetDatabase();
                return db.ScriptEvaluate(script, keys, values, flags);
            });
        }

        /// <summary>
        /// Counts keys in database 0 matching prefix plus a wildcard on the preferred server. The
        /// ApplicationException is not a retried type, so it leaves InvokeRedis at once.
        /// </summary>
        public long CountKeys(string prefix) {
            return InvokeRedis((con) => {
                var server = GetPreferredServer(con);
                if(server == null)
                    throw new ApplicationException("No preferred server found for the connection");
                return server.Keys(0, prefix + "*").LongCount();
            });
        }
    }
}
