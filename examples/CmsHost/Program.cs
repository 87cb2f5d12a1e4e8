// Example host of the CMS add-on (017 QuasaRo.EPiServer, 009 QuasaRo.EPiServer.Common). EPiServer CMS, whose web
// application loads the add-on, can't be had here; this program does that host's part in an ASP.NET application of
// its own (a site folder with the add-on in bin, its client configuration in web.config and its module folder): it
// loads the add-on assembly, runs its initializable module, calls the browser search REST store (through the SDK,
// against the running QuasaRo web app), sets a PropertyMedia value from the first media item found and renders its
// thumbnail HTML, and serves the add-on's pages (ivui.aspx, the admin configuration page).
// Usage: CmsHost.exe <web app url> <sdk key> <sdk secret> <editor user> <add-on module folder> [site folder]
// (./build.sh cms runs it against ./build.sh web)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web.Hosting;
using Newtonsoft.Json.Linq;
using QuasaRo.Common.Data;
using QuasaRo.EPiServer;
using QuasaRo.EPiServer.Common;

namespace CmsHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: CmsHost.exe <web app url> <sdk key> <sdk secret> <editor user> <add-on module folder> [site folder]");
                return 2;
            }
            var webApp = args[0].TrimEnd('/') + "/";
            var site = Path.GetFullPath(args.Length > 5 ? args[5] : Path.Combine(Path.GetTempPath(), "quasaro-cms"));
            if (Directory.Exists(site))
                Directory.Delete(site, true);
            var bin = Directory.CreateDirectory(Path.Combine(site, "bin")).FullName;
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            Copy(args[4], Path.Combine(site, "episerver", "QuasaRo.EPiServer"));
            // the CMS's own UI master page, which its admin pages use
            Directory.CreateDirectory(Path.Combine(site, "episerver", "MasterPages"));
            File.WriteAllText(Path.Combine(site, "episerver", "MasterPages", "EPiServerUI.Master"),
                "<%@ Master Language=\"C#\" %><html><body><form runat=\"server\"><asp:ContentPlaceHolder ID=\"MainRegion\" runat=\"server\" /></form></body></html>");
            File.WriteAllText(Path.Combine(site, "web.config"), string.Format(@"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <section name=""quasaro.client"" type=""QuasaRo.Client.Configuration.ClientConfigurationSection, QuasaRo.Client"" />
  </configSections>
  <quasaro.client>
    <authentication><sdkIdentity key=""{1}"" secret=""{2}"" /></authentication>
    <quasaRoCore address=""{0}apiv2/"" />
    <appSettings><add key=""quasaRoUiUrl"" value=""{0}"" /></appSettings>
  </quasaro.client>
  <system.web><compilation debug=""true"" /></system.web>
</configuration>", webApp, SecurityElementEscape(args[1]), SecurityElementEscape(args[2])));

            var host = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", site);
            return host.Run(args[3]);
        }

        static string SecurityElementEscape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.TrimEnd('/').Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }

    /// <summary>The CMS web application: runs in the site's ASP.NET application domain.</summary>
    public class Site : MarshalByRefObject
    {
        public int Run(string editor)
        {
            // the add-on assembly: its services ([ServiceConfiguration]) and its initializable module
            var addOn = Assembly.Load("QuasaRo.EPiServer");
            ((ServiceLocator)ServiceLocator.Current).Scan(addOn);
            new InitializationEngine(new[] { addOn, typeof(EPiServer.Web.InitializationModule).Assembly }).Initialize();
            Console.WriteLine("Add-on " + addOn.GetName().Name + " initialized");
            Console.WriteLine("  TinyMCE plug-in folder: " + VirtualPathHandler.VirtualPathForProvider(VirtualPathHandler.GetProvider("QuasaRo.AddOn.EPiCMS7.TinyMcePlugin")));
            foreach (var settings in new PropertySettingsRepository().GetGlobals(typeof(TinyMCESettings)))
                Console.WriteLine("  TinyMCE settings \"" + settings.DisplayName + "\": " + string.Join(",", ((TinyMCESettings)settings.PropertySettings).ToolbarRows[0].Buttons));

            // the add-on's pages: the QuasaRo UI page of the media editor and the admin configuration page
            string ivui;
            using (new StoreRequest("default.aspx", "", null).Begin())
                ivui = new ScriptHelper().GetQuasaRoUiInsertUrl("en");
            var html = StoreRequest.Get(ivui);
            Console.WriteLine(ivui + ": " + Regex.Match(html, "<iframe[^>]*>").Value);
            html = StoreRequest.Get("/episerver/QuasaRo.EPiServer/Admin/QuasaRoClientConfiguration.aspx");
            Console.WriteLine("Admin/QuasaRoClientConfiguration.aspx: " + string.Join(", ",
                Regex.Matches(html, "<input type=\"text\"[^>]*>").Cast<Match>().Select(m => Regex.Match(m.Value, "\\$(\\w+)\"").Groups[1].Value + "=" + Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value)));

            // the web app of ./build.sh web answers over https with a self-signed certificate
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            // the signed-in editor, as whom the add-on's SDK client acts
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, editor), new Claim(ClaimTypes.NameIdentifier, editor), new Claim(ClaimTypes.Role, "WebEditors")
            }, "Forms"));

            // the browser search REST store, as the edit UI's dojo store calls it
            var request = new StoreRequest("episerver/shell/stores/quasarobrowserstore/", "query=", "items=0-4");
            var answer = JToken.Parse(request.Call(addOn, "quasarobrowserstore"));
            var found = answer as JArray;
            if (found == null)
            {
                Console.WriteLine("REST store quasarobrowserstore answered " + answer.ToString(Newtonsoft.Json.Formatting.None));
                return 1;
            }
            Console.WriteLine("REST store quasarobrowserstore: " + found.Count + " items, Content-Range: " + request.ContentRange);
            foreach (var item in found)
                Console.WriteLine("  " + item["Id"] + " " + item["Name"] + " " + (item["Thumbnail"] is JObject ? item["Thumbnail"]["Url"] : null));
            if (found.Count == 0)
            {
                Console.WriteLine("No media item in the web app: upload one to see a PropertyMedia value.");
                return 1;
            }

            // a PropertyMedia value from the first media item, rendered as a page shows it, and the thumbnail the edit UI gets
            var page = new StoreRequest("default.aspx", "", null);
            using (page.Begin())
            {
                var property = new PropertyMedia(new MediaReference { Id = (int)found[0]["Id"] });
                var control = (PropertyMediaControl<MediaReference>)property.CreatePropertyControl();
                control.PropertyData = property;
                control.CurrentSettings = new PropertyMediaSettings { Width = 200, Height = 150, ResizeMode = ResizeMode.ScaleToFit };
                var view = new Page();
                view.Controls.Add(control);
                ((IHttpHandler)view).ProcessRequest(HttpContext.Current);
                HttpContext.Current.Response.Flush();
                Console.WriteLine("PropertyMedia " + property.Value + ": " + page.Output.Trim());
                var value = (MediaReference)property.Value;
                Console.WriteLine("  thumbnail: " + control.RenderThumbnails(ref value, new ScriptHelper().EPiServerCommonPath));
            }
            return 0;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>A request of the CMS's web application: the edit UI's store request with its Range header, answered with Content-Range.</summary>
    internal class StoreRequest : SimpleWorkerRequest
    {
        private readonly string _range;
        private readonly StringWriter _output;

        public StoreRequest(string page, string query, string range) : this(page, query, range, new StringWriter())
        {
        }

        private StoreRequest(string page, string query, string range, StringWriter output) : base(page, query, output)
        {
            _page = "/" + page;
            _range = range;
            _output = output;
        }

        // the whole path is the page (the base class takes only its first segment as the page)
        private readonly string _page;

        public override string GetUriPath()
        {
            return _page;
        }

        public override string GetFilePath()
        {
            return _page;
        }

        public override string GetPathInfo()
        {
            return "";
        }

        public override string GetFilePathTranslated()
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, _page.Substring(1));
        }

        public string ContentRange { get; private set; }

        public string Output
        {
            get { return _output.ToString(); }
        }

        private readonly ManualResetEvent _ended = new ManualResetEvent(false);

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            _ended.Set();
        }

        /// <summary>A GET request through the site's ASP.NET pipeline (pages); answers the response body.</summary>
        public static string Get(string url)
        {
            var path = url.Split('?');
            var request = new StoreRequest(path[0].TrimStart('~').TrimStart('/'), path.Length > 1 ? path[1] : "", null);
            HttpRuntime.ProcessRequest(request);
            request._ended.WaitOne(TimeSpan.FromSeconds(60));
            return request.Output;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderRange ? _range : base.GetKnownRequestHeader(index);
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderContentRange)
                ContentRange = value;
            base.SendKnownResponseHeader(index, value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Content-Range")
                ContentRange = value;
            base.SendUnknownResponseHeader(name, value);
        }

        /// <summary>Makes this the current request until disposed.</summary>
        public IDisposable Begin()
        {
            HttpContext.Current = new HttpContext(this);
            return new Ending();
        }

        private class Ending : IDisposable
        {
            public void Dispose()
            {
                HttpContext.Current = null;
            }
        }

        /// <summary>
        /// Runs the [RestStore] of that name as the CMS's REST routing does (action Get, parameters from the
        /// registered IRestControllerValueProvider, else from the request) and answers the response body.
        /// </summary>
        public string Call(Assembly addOn, string storeName)
        {
            var type = addOn.GetTypes().Single(t => t.GetCustomAttributes(typeof(RestStoreAttribute), false).Cast<RestStoreAttribute>().Any(a => a.StoreName == storeName));
            var store = (Controller)Activator.CreateInstance(type);
            store.ActionInvoker = new RestStoreActionInvoker();
            var routeData = new RouteData();
            routeData.Values["controller"] = storeName;
            routeData.Values["action"] = "Get";
            using (Begin())
            {
                ((IController)store).Execute(new RequestContext(new HttpContextWrapper(HttpContext.Current), routeData));
                HttpContext.Current.Response.Flush();
            }
            return Output;
        }

        private class RestStoreActionInvoker : ControllerActionInvoker
        {
            protected override object GetParameterValue(ControllerContext controllerContext, ParameterDescriptor parameterDescriptor)
            {
                return ServiceLocator.Current.GetInstance<IRestControllerValueProvider>().GetParameterValue(controllerContext, parameterDescriptor)
                       ?? base.GetParameterValue(controllerContext, parameterDescriptor);
            }
        }
    }
}
