// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Host.SystemWeb. OwinHttpModule runs the application's OWIN pipeline inside the System.Web
// request: the middleware runs at AuthenticateRequest, the middleware after the last stage marker at
// PreHandlerExecute (Katana's stage of unmarked middleware); when the pipeline reaches its end, System.Web goes on to
// its handler (MVC, Web API...) and the code the middleware has after "await next" runs at EndRequest, before
// the buffered response is sent. A middleware that answers the request itself ends it (CompleteRequest).
// Mono's System.Web keeps HttpContext.Current in call-context data that awaited code, which runs in the execution
// context captured at the await, does not see. The module keeps the request in an AsyncLocal, which flows with the
// execution context, and sets HttpContext.Current again wherever a captured context of the request is switched in
// (what ASP.NET's host context does); a fresh value each time makes the next switch a change again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Host.SystemWeb;

[assembly: PreApplicationStartMethod(typeof(PreApplicationStart), "Initialize")]

namespace Microsoft.Owin.Extensions
{
    public enum PipelineStage
    {
        Authenticate = 0,
        PostAuthenticate = 1,
        Authorize = 2,
        PostAuthorize = 3,
        ResolveCache = 4,
        PostResolveCache = 5,
        MapHandler = 6,
        PostMapHandler = 7,
        AcquireState = 8,
        PostAcquireState = 9,
        PreHandlerExecute = 10,
    }
}

namespace Owin
{
    public static class IntegratedPipelineExtensions
    {
        internal const string StageMarkersKey = "integratedpipeline.StageMarkers";
        internal const string StageMarkerKey = "integratedpipeline.StageMarker";

        /// <summary>
        /// Records the stage and hands it to the host's marker (StageMarkerKey); this host runs the pipeline up to the
        /// last marker at AuthenticateRequest, so the middleware before a marker of Authenticate or later runs no later
        /// than the marker asks, and the rest at PreHandlerExecute.
        /// </summary>
        public static IAppBuilder UseStageMarker(this IAppBuilder app, string stageName)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            object value;
            var markers = app.Properties.TryGetValue(StageMarkersKey, out value) ? value as List<string> : null;
            if (markers == null)
            {
                app.Properties[StageMarkersKey] = markers = new List<string>();
            }
            markers.Add(stageName);
            if (app.Properties.TryGetValue(StageMarkerKey, out value)) ((Action<IAppBuilder, string>)value)(app, stageName);
            return app;
        }

        public static IAppBuilder UseStageMarker(this IAppBuilder app, PipelineStage stage)
        {
            return app.UseStageMarker(stage.ToString());
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return OwinHttpModule.GetOwinContext(context.Items);
        }

        public static IOwinContext GetOwinContext(this HttpRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return OwinHttpModule.GetOwinContext(request.RequestContext.HttpContext.Items);
        }
    }

    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return OwinHttpModule.GetOwinContext(context.Items);
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return OwinHttpModule.GetOwinContext(request.RequestContext.HttpContext.Items);
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>Registers OwinHttpModule unless the appSetting owin:AutomaticAppStartup is "false" (the module can also be listed in web.config).</summary>
    public static class PreApplicationStart
    {
        public static void Initialize()
        {
            string automatic = ConfigurationManager.AppSettings["owin:AutomaticAppStartup"];
            if (string.Equals(automatic, "false", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                HttpApplication.RegisterModule(typeof(OwinHttpModule));
            }
            catch (Exception)
            {
                // Hosts without dynamic module registration list the module in web.config.
            }
        }
    }

    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";
        private const string StateKey = "Microsoft.Owin.Host.SystemWeb.RequestState";

        private static readonly object BuildLock = new object();
        private static AppFunc _app;
        private static readonly AsyncLocal<RequestScope> CurrentRequest = new AsyncLocal<RequestScope>(args =>
        {
            RequestState request = args.CurrentValue?.State;
            if (!args.ThreadContextChanged || request == null || request.Ended) return;
            HttpContext.Current = request.Context;
            CurrentRequest.Value = new RequestScope { State = request };
        });
        private static readonly ConditionalWeakTable<HttpApplication, OwinHttpModule> Hooked = new ConditionalWeakTable<HttpApplication, OwinHttpModule>();

        /// <summary>Set to use a pipeline other than the one the startup class builds (tests, hosts without startup discovery).</summary>
        public static Action<global::Owin.IAppBuilder> Configuration { get; set; }

        public void Init(HttpApplication context)
        {
            lock (BuildLock)
            {
                // One module per HttpApplication instance; a module listed in web.config and registered at start would run
                // the pipeline twice. Mono fills the application's Modules only after every module's Init, so the
                // application itself is recorded.
                OwinHttpModule first;
                if (Hooked.TryGetValue(context, out first)) return;
                Hooked.Add(context, this);
            }
            context.BeginRequest += (sender, e) =>
            {
                HttpContext httpContext = ((HttpApplication)sender).Context;
                var state = new RequestState { Context = httpContext };
                httpContext.Items[StateKey] = state;
                CurrentRequest.Value = new RequestScope { State = state };
            };
            var begin = new EventHandlerTaskAsyncHelper(OnAuthenticateRequestAsync);
            context.AddOnAuthenticateRequestAsync(begin.BeginEventHandler, begin.EndEventHandler);
            context.PreRequestHandlerExecute += OnPreRequestHandlerExecute;
            var end = new EventHandlerTaskAsyncHelper(OnEndRequestAsync);
            context.AddOnEndRequestAsync(end.BeginEventHandler, end.EndEventHandler);
        }

        public void Dispose()
        {
        }

        internal static IOwinContext GetOwinContext(IDictionary items)
        {
            var environment = items[EnvironmentKey] as IDictionary<string, object>;
            if (environment == null)
            {
                throw new InvalidOperationException("No owin.Environment item was found in the context.");
            }
            return new OwinContext(environment);
        }

        private static AppFunc App
        {
            get
            {
                lock (BuildLock)
                {
                    if (_app == null)
                    {
                        var builder = new AppBuilder();
                        builder.Properties[AppBuilder.DefaultAppKey] = (AppFunc)ContinueToSystemWeb;
                        builder.Properties["host.AppName"] = HttpRuntime.AppDomainAppId;
                        builder.Properties[global::Owin.IntegratedPipelineExtensions.StageMarkerKey] = StageMarker(builder);
                        (Configuration ?? FindStartup())(builder);
                        _app = (AppFunc)builder.Build(typeof(AppFunc));
                    }
                    return _app;
                }
            }
        }

        /// <summary>
        /// The startup: appSetting owin:appStartup ("Namespace.Type, Assembly" or "Namespace.Type.Method"), else an
        /// assembly's [OwinStartup], else a class named Startup with a Configuration(IAppBuilder) method.
        /// </summary>
        private static Action<global::Owin.IAppBuilder> FindStartup()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
            string configured = ConfigurationManager.AppSettings["owin:appStartup"];
            if (!string.IsNullOrWhiteSpace(configured))
            {
                Type type = Type.GetType(configured, false) ?? assemblies.Select(a => a.GetType(configured, false)).FirstOrDefault(t => t != null);
                if (type != null) return Bind(type, "Configuration");
                int dot = configured.LastIndexOf('.');
                if (dot > 0)
                {
                    string typeName = configured.Substring(0, dot);
                    type = assemblies.Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
                    if (type != null) return Bind(type, configured.Substring(dot + 1));
                }
                throw new EntryPointNotFoundException("The OWIN startup '" + configured + "' was not found.");
            }

            foreach (Assembly assembly in assemblies)
            {
                var attribute = assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false).Cast<OwinStartupAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    return Bind(attribute.StartupType, string.IsNullOrEmpty(attribute.MethodName) ? "Configuration" : attribute.MethodName);
                }
            }

            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                Type startup = types.FirstOrDefault(t => t.Name == "Startup" && t.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) }) != null);
                if (startup != null) return Bind(startup, "Configuration");
            }
            throw new EntryPointNotFoundException("No OWIN startup class was found.");
        }

        private static Action<global::Owin.IAppBuilder> Bind(Type type, string methodName)
        {
            MethodInfo method = type.GetMethod(methodName, new[] { typeof(global::Owin.IAppBuilder) });
            if (method == null) throw new EntryPointNotFoundException(type + " has no " + methodName + "(IAppBuilder) method.");
            object instance = method.IsStatic ? null : Activator.CreateInstance(type);
            return builder => method.Invoke(instance, new object[] { builder });
        }

        private static Task ContinueToSystemWeb(IDictionary<string, object> environment)
        {
            var state = (RequestState)environment[StateKey];
            state.ReachedEnd = true;
            state.Exit.TrySetResult(true);
            return state.Resume.Task;
        }

        private static async Task OnAuthenticateRequestAsync(object sender, EventArgs e)
        {
            HttpContext httpContext = ((HttpApplication)sender).Context;
            var state = httpContext.Items[StateKey] as RequestState ?? new RequestState { Context = httpContext };
            IDictionary<string, object> environment = SystemWebEnvironment.Create(httpContext);
            environment[StateKey] = state;
            httpContext.Items[EnvironmentKey] = environment;
            httpContext.Items[StateKey] = state;

            state.Pipeline = App(environment);
            await RunUntilSystemWebAsync((HttpApplication)sender, state, state.Paused.Task);
        }

        /// <summary>Runs the middleware after the last stage marker; waits for it, as Mono's System.Web does not wait for an asynchronous handler of this event.</summary>
        private static void OnPreRequestHandlerExecute(object sender, EventArgs e)
        {
            var state = ((HttpApplication)sender).Context.Items[StateKey] as RequestState;
            if (state == null || !state.Paused.Task.IsCompleted) return;
            // a fresh value: switching to the paused pipeline's context is a change, which sets HttpContext.Current there
            CurrentRequest.Value = new RequestScope { State = state };
            state.PreHandler.TrySetResult(true);
            RunUntilSystemWebAsync((HttpApplication)sender, state, state.Exit.Task).GetAwaiter().GetResult();
        }

        private static async Task RunUntilSystemWebAsync(HttpApplication application, RequestState state, Task paused)
        {
            Task first = await Task.WhenAny(state.Pipeline, state.Exit.Task, paused);
            if (first == state.Pipeline || state.Pipeline.IsCompleted)
            {
                // Answered by the middleware: System.Web's handler does not run.
                state.Finished = true;
                await state.Pipeline;
                application.CompleteRequest();
            }
        }

        /// <summary>
        /// As Katana's: a marker, a branch's too, puts a decoupler into the main pipeline where it stands; the last one
        /// (which Build meets first) hands the middleware after it to PreHandlerExecute.
        /// </summary>
        private static Action<global::Owin.IAppBuilder, string> StageMarker(global::Owin.IAppBuilder app)
        {
            bool split = false;
            return (builder, stageName) => app.Use(new Func<AppFunc, AppFunc>(next =>
            {
                if (split || stageName == "PreHandlerExecute") return next;
                split = true;
                return env => AfterLastStageMarker(env, next);
            }));
        }

        /// <summary>The middleware after the last stage marker waits for PreHandlerExecute; a request ended before skips it.</summary>
        private static async Task AfterLastStageMarker(IDictionary<string, object> environment, AppFunc next)
        {
            var state = (RequestState)environment[StateKey];
            state.Paused.TrySetResult(true);
            if (await state.PreHandler.Task) await next(environment);
        }

        private static async Task OnEndRequestAsync(object sender, EventArgs e)
        {
            HttpContext httpContext = ((HttpApplication)sender).Context;
            var state = httpContext.Items[StateKey] as RequestState;
            if (state == null || state.Finished || state.Pipeline == null)
            {
                if (state != null) state.Ended = true;
                return;
            }
            state.Finished = true;
            CurrentRequest.Value = null;
            state.PreHandler.TrySetResult(false);
            state.Resume.TrySetResult(true);
            await state.Pipeline;
            state.Ended = true;
        }

        private sealed class RequestScope
        {
            public RequestState State;
        }

        private sealed class RequestState
        {
            public HttpContext Context;
            public volatile bool Ended;
            public readonly TaskCompletionSource<bool> Exit = new TaskCompletionSource<bool>();
            public readonly TaskCompletionSource<bool> Resume = new TaskCompletionSource<bool>();
            public readonly TaskCompletionSource<bool> Paused = new TaskCompletionSource<bool>();
            public readonly TaskCompletionSource<bool> PreHandler = new TaskCompletionSource<bool>();
            public Task Pipeline;
            public bool ReachedEnd;
            public bool Finished;
        }
    }

    /// <summary>The OWIN environment of a System.Web request; status, reason and user read and write the HttpContext.</summary>
    internal sealed class SystemWebEnvironment : IDictionary<string, object>
    {
        private readonly HttpContext _context;
        private readonly Dictionary<string, object> _store = new Dictionary<string, object>(StringComparer.Ordinal);

        private SystemWebEnvironment(HttpContext context)
        {
            _context = context;
        }

        public static IDictionary<string, object> Create(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            var environment = new SystemWebEnvironment(context);
            string appPath = HttpRuntime.AppDomainAppVirtualPath ?? request.ApplicationPath ?? "/";
            string pathBase = appPath == "/" ? string.Empty : appPath.TrimEnd('/');
            string path = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo;

            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in request.Headers.AllKeys)
            {
                requestHeaders[key] = request.Headers.GetValues(key);
            }

            IDictionary<string, object> s = environment._store;
            s["owin.Version"] = "1.0";
            s["owin.RequestMethod"] = request.HttpMethod;
            s["owin.RequestScheme"] = request.Url.Scheme;
            s["owin.RequestPathBase"] = pathBase;
            s["owin.RequestPath"] = path;
            s["owin.RequestQueryString"] = request.Url.Query.TrimStart('?');
            s["owin.RequestProtocol"] = request.ServerVariables["SERVER_PROTOCOL"] ?? "HTTP/1.1";
            s["owin.RequestHeaders"] = requestHeaders;
            s["owin.RequestBody"] = request.InputStream;
            s["owin.ResponseHeaders"] = new SystemWebResponseHeaders(response);
            s["owin.ResponseBody"] = response.OutputStream;
            s["owin.CallCancelled"] = CancellationToken.None;
            s["server.RemoteIpAddress"] = request.UserHostAddress;
            s["server.LocalIpAddress"] = request.ServerVariables["LOCAL_ADDR"];
            s["server.LocalPort"] = request.ServerVariables["SERVER_PORT"];
            s["server.RemotePort"] = request.ServerVariables["REMOTE_PORT"];
            s["host.TraceOutput"] = TextWriter.Null;
            s["host.ReadForm"] = (Func<IFormCollection>)(() => ReadForm(request));
            s["System.Web.HttpContextBase"] = new HttpContextWrapper(context);
            s["server.OnSendingHeaders"] = (Action<Action<object>, object>)((callback, state) => callback(state));
            return environment;
        }

        private static IFormCollection ReadForm(HttpRequest request)
        {
            // as Katana's host reads it: without ASP.NET's request validation (a WS-Federation wresult holds XML)
            var form = request.Unvalidated.Form;
            var store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in form.AllKeys.Where(k => k != null))
            {
                store[key] = form.GetValues(key);
            }
            return new FormCollection(store);
        }

        public object this[string key]
        {
            get
            {
                object value;
                if (!TryGetValue(key, out value)) throw new KeyNotFoundException(key);
                return value;
            }
            set
            {
                switch (key)
                {
                    case "owin.ResponseStatusCode":
                        _context.Response.StatusCode = (int)value;
                        break;
                    case "owin.ResponseReasonPhrase":
                        _context.Response.StatusDescription = (string)value;
                        break;
                    case "server.User":
                        _context.User = (IPrincipal)value;
                        break;
                    default:
                        _store[key] = value;
                        break;
                }
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            switch (key)
            {
                case "owin.ResponseStatusCode":
                    value = _context.Response.StatusCode;
                    return true;
                case "owin.ResponseReasonPhrase":
                    value = _context.Response.StatusDescription;
                    return true;
                case "server.User":
                    // from PostAuthenticateRequest on, System.Web's RolePrincipal: on Mono no ClaimsPrincipal (as on .NET), so one over its identity
                    value = _context.User == null || _context.User is ClaimsPrincipal ? _context.User : new ClaimsPrincipal(_context.User);
                    return true;
                default:
                    return _store.TryGetValue(key, out value);
            }
        }

        private static readonly string[] LiveKeys = { "owin.ResponseStatusCode", "owin.ResponseReasonPhrase", "server.User" };

        public ICollection<string> Keys { get { return _store.Keys.Concat(LiveKeys).ToList(); } }
        public ICollection<object> Values { get { return this.Select(p => p.Value).ToList(); } }
        public int Count { get { return _store.Count + LiveKeys.Length; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, object value) { this[key] = value; }
        public bool ContainsKey(string key) { return LiveKeys.Contains(key) || _store.ContainsKey(key); }
        public bool Remove(string key) { return _store.Remove(key); }
        public void Add(KeyValuePair<string, object> item) { this[item.Key] = item.Value; }
        public void Clear() { _store.Clear(); }
        public bool Contains(KeyValuePair<string, object> item) { object v; return TryGetValue(item.Key, out v) && Equals(v, item.Value); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { this.ToList().CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, object> item) { return Remove(item.Key); }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            foreach (string key in LiveKeys)
            {
                object value;
                TryGetValue(key, out value);
                yield return new KeyValuePair<string, object>(key, value);
            }
            foreach (KeyValuePair<string, object> pair in _store)
            {
                yield return pair;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Response headers written through to the System.Web response as they are set.</summary>
    internal sealed class SystemWebResponseHeaders : IDictionary<string, string[]>
    {
        private readonly HttpResponse _response;
        private readonly Dictionary<string, string[]> _store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public SystemWebResponseHeaders(HttpResponse response)
        {
            _response = response;
        }

        public string[] this[string key]
        {
            get { return _store[key]; }
            set
            {
                string[] old;
                _store.TryGetValue(key, out old);
                _store[key] = value;
                Apply(key, old ?? new string[0], value ?? new string[0]);
            }
        }

        private void Apply(string key, string[] old, string[] values)
        {
            string joined = string.Join(",", values);
            if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                _response.ContentType = joined;
            }
            else if (string.Equals(key, "Location", StringComparison.OrdinalIgnoreCase))
            {
                _response.RedirectLocation = joined;
            }
            else if (string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // System.Web computes the length of the buffered body.
            }
            else if (string.Equals(key, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string cookie in values.Where(v => !old.Contains(v)))
                {
                    _response.AppendHeader("Set-Cookie", cookie);
                }
            }
            else if (old.Length == 0)
            {
                _response.AppendHeader(key, joined);
            }
            else
            {
                try
                {
                    _response.Headers[key] = joined;
                }
                catch (PlatformNotSupportedException)
                {
                    _response.AppendHeader(key, joined);
                }
            }
        }

        public ICollection<string> Keys { get { return _store.Keys; } }
        public ICollection<string[]> Values { get { return _store.Values; } }
        public int Count { get { return _store.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, string[] value) { this[key] = value; }
        public bool ContainsKey(string key) { return _store.ContainsKey(key); }

        public bool Remove(string key)
        {
            if (!_store.Remove(key)) return false;
            try
            {
                _response.Headers.Remove(key);
            }
            catch (PlatformNotSupportedException)
            {
            }
            return true;
        }

        public bool TryGetValue(string key, out string[] value) { return _store.TryGetValue(key, out value); }
        public void Add(KeyValuePair<string, string[]> item) { this[item.Key] = item.Value; }
        public void Clear() { foreach (string key in _store.Keys.ToList()) Remove(key); }
        public bool Contains(KeyValuePair<string, string[]> item) { return ((ICollection<KeyValuePair<string, string[]>>)_store).Contains(item); }
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) { ((ICollection<KeyValuePair<string, string[]>>)_store).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, string[]> item) { return Remove(item.Key); }
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return _store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
