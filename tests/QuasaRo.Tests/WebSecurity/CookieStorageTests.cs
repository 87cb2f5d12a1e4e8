using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Owin;
using Valnomex.CookieStorage;
using Xunit;

namespace QuasaRo.Tests.WebSecurity
{
    [CookieStorage("TST", Path = "/library")]
    public class TestCookieItem : ICookieStorageItem
    {
        public string Filter { get; set; }
        public bool IsDirty { get; set; }

        public void UpdateFromQueryStringParameters(IReadableStringCollection query)
        {
            if (query["filter"] != null)
            {
                Filter = query["filter"];
                IsDirty = true;
            }
        }
    }

    [Collection("WebSecurity")]
    public class CookieStorageTests
    {
        static async Task<IOwinContext> Request(string path, string query, string cookie)
        {
            CookieStorageFactory.ItemCache = new Hashtable();
            var app = new AppBuilder();
            app.UseCookieStorage<TestCookieItem>();
            app.Run(ctx =>
            {
                ctx.Response.Headers["X-Filter"] = CookieStorage<TestCookieItem>.Current.Filter;
                return Task.CompletedTask;
            });
            var context = new OwinContext();
            context.Request.Path = new PathString(path);
            context.Request.QueryString = new QueryString(query);
            if (cookie != null)
                context.Request.Headers["Cookie"] = cookie;
            var appFunc = (System.Func<IDictionary<string, object>, Task>)app.Build(typeof(System.Func<IDictionary<string, object>, Task>));
            await appFunc(context.Environment);
            return context;
        }

        [Theory]
        [InlineData("cats")]
        [InlineData(null)] // long enough to be gzipped
        public async Task ItemSetFromQuery_IsWrittenToTheCookieAndReadBackOnTheNextRequest(string filter)
        {
            filter = filter ?? new string('x', 400);
            var first = await Request("/library/search", "filter=" + filter, null);
            var setCookie = first.Response.Headers.GetValues("Set-Cookie").Single();
            Assert.StartsWith("TST=", setCookie);
            Assert.Equal(filter, first.Response.Headers["X-Filter"]);

            var second = await Request("/library/search", "", setCookie.Split(';')[0]);
            Assert.Equal(filter, second.Response.Headers["X-Filter"]);
            Assert.Null(second.Response.Headers.GetValues("Set-Cookie")); // unchanged item is not written again

            var elsewhere = await Request("/other", "filter=dogs", null);
            Assert.Null(elsewhere.Response.Headers.GetValues("Set-Cookie"));
        }
    }
}
