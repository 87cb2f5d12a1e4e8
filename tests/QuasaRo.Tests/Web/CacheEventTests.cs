using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.Web
{
    /// <summary>
    /// The Utility pages' storage and converter changes reach the app's active lists ("Active in this instance") at
    /// once, not after a restart.
    /// </summary>
    [Collection("WebApp")]
    public class CacheEventTests
    {
        readonly WebAppFixture _app;

        public CacheEventTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void StorageAndConverterChangesOfTheUtilityPagesReachTheActiveLists()
        {
            using (var session = _app.SignIn())
            {
                Change(session, "mediastorage", "RegisteredStorageTypes", "QuasaRo.Core.Storage.FolderStorage.FolderStorage,QuasaRo.Core.Storage");
                Change(session, "mediaconverter", "RegisteredConverterTypes", "QuasaRo.Core.Conversion.DefaultIconConverter,QuasaRo.Core.Conversion");
            }
        }

        // registers the type (priority 3), gives it priority 44 and unregisters it, each seen in the active list
        static void Change(WebSession session, string page, string list, string type)
        {
            var idField = "name=\"(" + list + "\\[\\d+\\])\\.\\w+TypeId\" type=\"hidden\" value=\"(\\d+)\"";
            var before = Page(session, "utility/" + page);
            Found(session.PostForm("utility/" + page + "/add", Values("Type", type, "Priority", "3")));
            var registered = Page(session, "utility/" + page);
            string row = null, id = null;
            foreach (Match m in Regex.Matches(registered, idField))
                if (!Regex.IsMatch(before, "TypeId\" type=\"hidden\" value=\"" + m.Groups[2].Value + "\"")) { row = m.Groups[1].Value; id = m.Groups[2].Value; }
            Assert.NotNull(id);
            Assert.Matches("<tr><td>" + id + "</td><td>[^<]*</td><td>3</td>", registered);

            Found(session.PostForm("utility/" + page, Values(row + ".Priority", "44")));
            Assert.Matches("<tr><td>" + id + "</td><td>[^<]*</td><td>44</td>", Page(session, "utility/" + page));

            Found(session.PostForm("utility/" + page + "/delete/" + id, null));
            Assert.DoesNotContain("<tr><td>" + id + "</td>", Page(session, "utility/" + page));
        }
    }
}
