using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Configuration;
using QuasaRo.Common.Lib.Configuration.CommandLine;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Security;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace QuasaRo.Tests.Common
{
    public class CommonLibTests
    {
        private class MemoryFolder : IFolder
        {
            private readonly Dictionary<string, string> _files;
            public MemoryFolder(Dictionary<string, string> files) { _files = files; }
            public bool Exists => _files.Count > 0;
            public IList<IFolderItem> GetFiles(string pattern) => _files.Where(f => !f.Key.Contains("/")).Select(f => (IFolderItem)new Item(f.Key, f.Value)).ToList();
            public IFolder GetSubFolder(string name) => new MemoryFolder(_files.Where(f => f.Key.StartsWith(name + "/")).ToDictionary(f => f.Key.Substring(name.Length + 1), f => f.Value));
            private class Item : IFolderItem
            {
                private readonly string _text;
                public Item(string name, string text) { Name = name; _text = text; }
                public string Name { get; }
                public string ReadText() => _text;
            }
        }

        [Fact]
        public void InstallationScripts_AreSplitAtGoAndRunPreTablesMainPost()
        {
            var folder = new MemoryFolder(new Dictionary<string, string>
            {
                ["Data.sql"] = "--#post\nUPDATE x SET a=1\n--#pre\nPRINT 'pre'\nGO\n/* GO inside comment */\n--#main\nINSERT x VALUES(1)\n  GO  \nINSERT x VALUES(2)",
                ["Tables/X.sql"] = "CREATE TABLE x(a int)",
            });

            var parts = SqlUtil.GetInstallationScripts(folder, "*.sql");

            Assert.Equal(new[] { "PRINT 'pre'", "CREATE TABLE x(a int)", "INSERT x VALUES(1)", "INSERT x VALUES(2)", "UPDATE x SET a=1" },
                         parts.Select(p => p.Script).ToArray());
            Assert.Equal(ScriptType.Table, parts[1].Type);
            Assert.Equal(ScriptSegment.Post, parts[4].Segment);
        }

        [Fact]
        public void SplitSqlScript_WithoutMarkers_IsAllMain()
        {
            SqlUtil.SplitSqlScriptIntoParts("SELECT 1\nGO\nSELECT 2", out var pre, out var main, out var post);
            Assert.Equal("", pre);
            Assert.Equal("SELECT 1\nGO\nSELECT 2", main);
            Assert.Equal("", post);
        }

        private class Parameters : CommandLineParametersBase
        {
            public Parameters(params string[] args) : base(args) { }
            [CommandLineSwitch("console", "console mode")] public bool Console { get; set; }
            [CommandLineSwitch("threads", "threads")] [CommandLineAlias("t")] public int Threads { get; set; }
            [CommandLineSwitch("name", "name")] public string Name { get; set; }
            public override int Execute() => Threads;
        }

        [Fact]
        public void CommandLineSwitches_SetMarkedProperties()
        {
            var p = new Parameters("-CONSOLE", "/t:4", "--name", "core", "extra", "-unknown");
            Assert.True(p.Console);
            Assert.Equal(4, p.Execute());
            Assert.Equal("core", p.Name);
            Assert.Equal(new[] { "extra", "-unknown" }, p.UnhandledArguments.ToArray());
            Assert.Throws<ArgumentException>(() => new Parameters("-threads=many"));
            Assert.Throws<ArgumentException>(() => new Parameters("-name"));
        }

        private class TestSection : ConfigurationSectionWithAppSettingsBase
        {
            public TestSection() : base("test.section") { }
            public int Timeout => GetAppSettingAsInt("timeout", 30);
            public void Set(string key, string value) => ReplaceApplicationSettingValue(key, value);
        }

        [Fact]
        public void ConfigSection_AppSettingsReplaceAndFallBack()
        {
            var section = ConfigurationSectionWithAppSettingsBase.ReadFromConfiguration<TestSection>();
            Assert.Equal(30, section.Timeout);
            section.Set("timeout", "x");
            Assert.Equal(30, section.Timeout);
            section.AppSettings["timeout"] = "5";
            section.Set("timeout", "7");
            Assert.Equal(7, section.Timeout);
            section.Set("timeout", null);
            Assert.Null(section.AppSettings["timeout"]);
        }

        [Fact]
        public void StringConversions()
        {
            Assert.Equal(300L * 1024 * 1024, StringConverterUtil.ParseByteString("300Mb", null));
            Assert.Equal(3L * 1024 * 1024 * 1024, "3 GB".ParseByteString());
            Assert.Equal(42L, "bad".ParseByteString(42));
            Assert.Throws<FormatException>(() => "12 parsecs".ParseByteString());
            Assert.Equal("1.5 KB", StringConverterUtil.ConvertBytesToString(1536));
            Assert.Equal(TimeSpan.FromMinutes(5), "00:05:00".ConvertToTimeSpan(TimeSpan.Zero));
            Assert.Equal(1234.5m, StringUtil.ParseDecimal("1.234,5", false));
            Assert.Null(StringUtil.ParseDecimal(" ", true));
            Assert.True(BitUtil.IsSet(7, 3));
            Assert.Equal(4, BitUtil.Set(7, 3, false));
            Assert.Equal(new[] { 1, 22, 3 }, "1, 22,,3".ToIntArray(','));
            Assert.Empty(((string)null).ToIntArray(','));
            Assert.Throws<FormatException>(() => "1,x".ToIntArray(','));
        }

        [Fact]
        public void BasicAuthHeader_RoundTripsAndRejectsMalformed()
        {
            var header = HttpBasicAuthUtil.CreateBasicAuthHeaderValue("user", "pa:ss");
            Assert.Equal(new[] { "user", "pa:ss" }, HttpBasicAuthUtil.ParseBasicAuthHeader(header));
            Assert.Null(HttpBasicAuthUtil.ParseBasicAuthHeader("Basic %%%"));
            Assert.Null(HttpBasicAuthUtil.ParseBasicAuthHeader("Basic " + Convert.ToBase64String(new byte[] { 65, 66 })));
        }

        [Fact]
        public void MemoryObjectCache_RemoveStartsWithRemovesOnlyMatchingKeys()
        {
            var cache = new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions()));
            cache.Replace("a:1", CacheHelper.NoSlidingExpiration, CacheHelper.NoAbsoluteExpiration, 1);
            cache.Replace("a:2", CacheHelper.NoSlidingExpiration, CacheHelper.NoAbsoluteExpiration, 2);
            cache.Replace("b:1", CacheHelper.NoSlidingExpiration, CacheHelper.NoAbsoluteExpiration, 3);

            cache.RemoveStartsWith("a:");

            Assert.Null(cache.Get("a:1"));
            Assert.Null(cache.Get("a:2"));
            Assert.Equal(3, cache.Get("b:1"));
        }

        [Fact]
        public void MicroCache_CreatesOnceUntilInvalidated()
        {
            var cache = new MicroCache(new MicroCacheOptions(), NullLogger<MicroCache>.Instance);
            var calls = 0;
            Assert.Equal(1, cache.GetOrCreate("k", k => ++calls, TimeSpan.FromMinutes(1)));
            Assert.Equal(1, cache.GetOrCreate("k", k => ++calls, TimeSpan.FromMinutes(1)));
            cache.Invalidate("k");
            Assert.Equal(2, cache.GetOrCreate("k", k => ++calls, TimeSpan.FromMinutes(1)));
        }

        [Fact]
        public void Logger_CreatedBeforeSystemLogManagerIsSet_WritesToIt()
        {
            var log = LogManager.GetLogger(typeof(CommonLibTests));
            var manager = new EventLogManager { LogLevel = Level.Info };
            var entries = new List<LogEventArgs>();
            manager.Log += (s, e) => entries.Add(e);
            var previous = LogManager.SystemLogManager;
            LogManager.SystemLogManager = manager;
            try
            {
                log.Debug("dropped");
                log.Warn(() => "kept");
            }
            finally
            {
                LogManager.SystemLogManager = previous;
            }
            Assert.Equal("kept", entries.Single().Message);
            Assert.Equal(Level.Warn, entries.Single().Level);
            Assert.Equal(typeof(CommonLibTests).FullName, entries.Single().Name);
        }

        [Fact]
        public void RoundUp_GoesToTheNextMultipleAndKeepsExactOnes()
        {
            var minute = TimeSpan.FromMinutes(1);
            var rounded = new DateTime(2020, 1, 1, 12, 0, 1, DateTimeKind.Utc).RoundUp(minute);
            Assert.Equal(new DateTime(2020, 1, 1, 12, 1, 0), rounded);
            Assert.Equal(DateTimeKind.Utc, rounded.Kind);
            Assert.Equal(new DateTime(2020, 1, 1, 12, 0, 0), new DateTime(2020, 1, 1, 12, 0, 0).RoundUp(minute));
        }

        [Fact]
        public void ConnectionStringBuilder_KeysIgnoreCaseAndMissingIsNull()
        {
            var csb = new ConnectionStringBuilder("Service=search1;apikey=k=1");
            Assert.Equal("search1", csb["service"]);
            Assert.Null(csb["index"]);
            csb["Index"] = "assets";
            Assert.Equal("assets", new ConnectionStringBuilder(csb.ToString())["index"]);
        }
    }
}
