using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Core.Platform;
using StructureMap;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class ObjectCacheConfigurationTests
    {
        private static string TypeName(Type type) => type.FullName + ", " + type.Assembly.GetName().Name;

        [Fact]
        public void WithoutConfiguration_TheHttpRuntimeCacheIsUsed()
        {
            var container = new Container();

            container.ConfigureObjectCacheAccordingToConfiguration();

            Assert.IsType<HttpRuntimeObjectCache>(container.GetInstance<IObjectCache>());
            Assert.IsType<HttpRuntimeObjectCache>(container.GetInstance<IInProcessObjectCache>());
        }

        [Fact]
        public void AConfiguredMemoryCache_IsUsed_WithTheHttpRuntimeCacheForInProcess()
        {
            var container = new Container();

            container.ConfigureObjectCacheAccordingToConfiguration(TypeName(typeof(MemoryObjectCache)));

            Assert.IsType<MemoryObjectCache>(container.GetInstance<IObjectCache>());
            Assert.IsType<HttpRuntimeObjectCache>(container.GetInstance<IInProcessObjectCache>());
        }

        [Fact]
        public void AConfiguredRedisCache_StoresAndReadsThroughRedis()
        {
            int port;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var redis = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            try
            {
                Thread.Sleep(500);
                Environment.SetEnvironmentVariable("CUSTOMCONNSTR_RedisCache", $"127.0.0.1:{port}");
                var container = new Container();

                container.ConfigureObjectCacheAccordingToConfiguration(TypeName(typeof(RedisObjectCache)));

                var cache = Assert.IsType<RedisObjectCache>(container.GetInstance<IObjectCache>());
                Assert.Same(cache, container.GetInstance<IOutOfProcessObjectCache>());
                Assert.IsType<HttpRuntimeObjectCache>(container.GetInstance<IInProcessObjectCache>());
                var created = cache.GetOrCreate("c030-key", v => CacheHelper.NoSlidingExpiration, v => DateTime.Now.AddMinutes(1), () => "value");
                Assert.Equal("value", created);
                Assert.Equal("value", cache.Get("c030-key"));
                // what the app caches reads back; a value of a type it does not cache, left under a key, does not
                cache.Replace("c030-dates", CacheHelper.NoSlidingExpiration, DateTime.Now.AddMinutes(1), new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase) { ["a"] = DateTimeOffset.MinValue });
                Assert.Equal(DateTimeOffset.MinValue, ((Dictionary<string, DateTimeOffset>)cache.Get("c030-dates"))["A"]);
                new RedisConnectionHelper($"127.0.0.1:{port}").Set("c030-version", new Version(1, 2));
                Assert.Null(cache.Get("c030-version"));
                cache.RemoveStartsWith("c030-");
                Assert.Null(cache.Get("c030-key"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CUSTOMCONNSTR_RedisCache", null);
                redis.Kill();
                redis.WaitForExit();
            }
        }
    }
}
