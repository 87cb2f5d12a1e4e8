using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using Newtonsoft.Json;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.EPiServer;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.Tests.Cms
{
    /// <summary>
    /// The CMS web application with the add-on, in an ASP.NET application domain of its own: bin holds the test's
    /// assemblies, web.config the add-on's client configuration (the web app's API and its SDK client identity).
    /// The add-on's services are registered and its module initialized; calls run as the signed-in editor.
    /// </summary>
    public class CmsSite : MarshalByRefObject
    {
        public static CmsSite Start(Uri webApp, string sdkKey, string sdkSecret, string editor, string site)
        {
            var testDir = Path.GetDirectoryName(new Uri(typeof(CmsSite).Assembly.CodeBase).LocalPath);
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var dll in Directory.GetFiles(testDir, "*.dll"))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><configSections><section name=\"quasaro.client\" type=\"QuasaRo.Client.Configuration.ClientConfigurationSection, QuasaRo.Client\" /></configSections>"
                + "<quasaro.client><authentication><sdkIdentity key=\"" + sdkKey + "\" secret=\"" + sdkSecret + "\" /></authentication><quasaRoCore address=\"" + webApp + "apiv2/\" /></quasaro.client></configuration>");
            var host = (CmsSite)ApplicationHost.CreateApplicationHost(typeof(CmsSite), "/", site);
            host.Initialize(editor);
            return host;
        }

        string _editor;
        Assembly _addOn;

        void Initialize(string editor)
        {
            _editor = editor;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            _addOn = typeof(QuasaRoAddOnModule).Assembly;
            ((ServiceLocator)ServiceLocator.Current).Scan(_addOn);
            ((ServiceLocator)ServiceLocator.Current).Register(typeof(global::EPiServer.IContentRepository), Content);
            new global::EPiServer.Framework.Initialization.InitializationEngine(new[] { _addOn, typeof(global::EPiServer.Web.InitializationModule).Assembly }).Initialize();
        }

        /// <summary>The CMS's content (pages holding media properties).</summary>
        readonly global::EPiServer.ContentRepository Content = new global::EPiServer.ContentRepository();

        void SignIn()
        {
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, _editor), new Claim(ClaimTypes.NameIdentifier, _editor), new Claim(ClaimTypes.Role, "WebEditors")
            }, "Forms"));
        }

        /// <summary>A page (content id) holding a PropertyMedia "Image" and a PropertyMediaList "Images" with the media item.</summary>
        public void SavePage(int contentId, int mediaItemId)
        {
            var page = new global::EPiServer.Core.PageData { ContentLink = new global::EPiServer.Core.ContentReference(contentId), Name = "Start" };
            page.Property.Add("Image", new PropertyMedia(new MediaReference { Id = mediaItemId }));
            page.Property.Add("Images", new PropertyMediaList(new MediaReferenceList<MediaReference> { new MediaReference { Id = mediaItemId } }));
            Content.Save(page);
        }

        /// <summary>The thumbnail format with these resize effects (MediaFormatUtil), as JSON.</summary>
        public string ThumbnailFormat(int width, int height)
        {
            SignIn();
            return JsonConvert.SerializeObject(MediaFormatUtil.GetThumbnailFormatWithEffects(new ResizeEffect(width, height, ResizeMode.ScaleToFit)));
        }

        /// <summary>
        /// The [RestStore] of that name called as the CMS's REST routing calls it (action Get; parameters from the
        /// registered IRestControllerValueProvider, else from the query string); answers the body, and the
        /// Content-Range header in contentRange.
        /// </summary>
        public string Store(string storeName, string query, string range, out string contentRange)
        {
            SignIn();
            var type = _addOn.GetTypes().Single(t => t.GetCustomAttributes(typeof(RestStoreAttribute), false).Cast<RestStoreAttribute>().Any(a => a.StoreName == storeName));
            var store = (Controller)Activator.CreateInstance(type);
            store.ActionInvoker = new RestStoreActionInvoker();
            var routeData = new RouteData();
            routeData.Values["action"] = "Get";
            var output = new StringWriter();
            var request = new StoreRequest("episerver/shell/stores/" + storeName + "/", query, range, output);
            HttpContext.Current = new HttpContext(request);
            try
            {
                ((IController)store).Execute(new RequestContext(new HttpContextWrapper(HttpContext.Current), routeData));
                HttpContext.Current.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            contentRange = request.ContentRange;
            return output.ToString();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        class RestStoreActionInvoker : ControllerActionInvoker
        {
            protected override object GetParameterValue(ControllerContext controllerContext, ParameterDescriptor parameterDescriptor)
            {
                return ServiceLocator.Current.GetInstance<IRestControllerValueProvider>().GetParameterValue(controllerContext, parameterDescriptor)
                       ?? base.GetParameterValue(controllerContext, parameterDescriptor);
            }
        }

        /// <summary>A request of the edit UI: its Range header in, the Content-Range header out.</summary>
        class StoreRequest : SimpleWorkerRequest
        {
            readonly string _path;
            readonly string _range;

            public StoreRequest(string path, string query, string range, TextWriter output) : base(path, query, output)
            {
                _path = "/" + path;
                _range = range;
            }

            public string ContentRange { get; private set; }

            public override string GetUriPath() => _path;
            public override string GetFilePath() => _path;
            public override string GetPathInfo() => "";

            public override string GetKnownRequestHeader(int index) => index == HeaderRange ? _range : base.GetKnownRequestHeader(index);

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentRange) ContentRange = value;
                base.SendKnownResponseHeader(index, value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Content-Range") ContentRange = value;
                base.SendUnknownResponseHeader(name, value);
            }
        }
    }
}
