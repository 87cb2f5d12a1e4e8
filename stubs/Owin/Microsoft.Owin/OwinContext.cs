// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// IOwinContext/IOwinRequest/IOwinResponse and their implementations over an OWIN environment dictionary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
        TextWriter TraceOutput { get; set; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        string Protocol { get; set; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        string ContentType { get; set; }
        string Accept { get; set; }
        string RemoteIpAddress { get; set; }
        int? RemotePort { get; set; }
        string LocalIpAddress { get; set; }
        int? LocalPort { get; set; }
        Stream Body { get; set; }
        CancellationToken CallCancelled { get; set; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
        T Get<T>(string key);
        IOwinRequest Set<T>(string key, T value);
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string Protocol { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        long? ContentLength { get; set; }
        string ContentType { get; set; }
        DateTimeOffset? Expires { get; set; }
        string ETag { get; set; }
        Stream Body { get; set; }
        void OnSendingHeaders(Action<object> callback, object state);
        void Redirect(string location);
        void Write(string text);
        void Write(byte[] data);
        void Write(byte[] data, int offset, int count);
        Task WriteAsync(string text);
        Task WriteAsync(string text, CancellationToken token);
        Task WriteAsync(byte[] data);
        Task WriteAsync(byte[] data, CancellationToken token);
        Task WriteAsync(byte[] data, int offset, int count, CancellationToken token);
        T Get<T>(string key);
        IOwinResponse Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        /// <summary>A context over a new, empty environment (GET "/" over https, empty bodies).</summary>
        public OwinContext()
        {
            var environment = new Dictionary<string, object>(StringComparer.Ordinal);
            environment[OwinKeys.RequestMethod] = "GET";
            environment[OwinKeys.RequestScheme] = "https";
            environment[OwinKeys.RequestPathBase] = string.Empty;
            environment[OwinKeys.RequestPath] = "/";
            environment[OwinKeys.RequestQueryString] = string.Empty;
            environment[OwinKeys.RequestProtocol] = "HTTP/1.1";
            environment[OwinKeys.RequestHeaders] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            environment[OwinKeys.RequestBody] = Stream.Null;
            environment[OwinKeys.ResponseHeaders] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            environment[OwinKeys.ResponseBody] = new MemoryStream();
            environment[OwinKeys.CallCancelled] = CancellationToken.None;
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public OwinContext(IDictionary<string, object> environment)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public virtual IOwinRequest Request { get; private set; }
        public virtual IOwinResponse Response { get; private set; }
        public IAuthenticationManager Authentication { get { return new AuthenticationManager(this); } }
        public virtual IDictionary<string, object> Environment { get; private set; }

        public virtual TextWriter TraceOutput
        {
            get { return Get<TextWriter>(OwinKeys.TraceOutput); }
            set { Set(OwinKeys.TraceOutput, value); }
        }

        public virtual T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public virtual IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest()
            : this(new OwinContext().Environment)
        {
        }

        public OwinRequest(IDictionary<string, object> environment)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            Environment = environment;
        }

        public virtual IDictionary<string, object> Environment { get; private set; }
        public virtual IOwinContext Context { get { return new OwinContext(Environment); } }

        public virtual string Method { get { return Get<string>(OwinKeys.RequestMethod); } set { Set(OwinKeys.RequestMethod, value); } }
        public virtual string Scheme { get { return Get<string>(OwinKeys.RequestScheme); } set { Set(OwinKeys.RequestScheme, value); } }
        public virtual bool IsSecure { get { return string.Equals(Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase); } }

        public virtual HostString Host
        {
            get
            {
                string host = Headers.Get("Host");
                if (string.IsNullOrWhiteSpace(host))
                {
                    host = LocalIpAddress ?? "localhost";
                    if (LocalPort.HasValue) host += ":" + LocalPort.Value;
                }
                return new HostString(host);
            }
            set { Headers.Set("Host", value.Value); }
        }

        public virtual PathString PathBase { get { return new PathString(Get<string>(OwinKeys.RequestPathBase)); } set { Set(OwinKeys.RequestPathBase, value.Value); } }
        public virtual PathString Path { get { return new PathString(Get<string>(OwinKeys.RequestPath)); } set { Set(OwinKeys.RequestPath, value.Value); } }
        public virtual QueryString QueryString { get { return new QueryString(Get<string>(OwinKeys.RequestQueryString)); } set { Set(OwinKeys.RequestQueryString, value.Value); } }
        public virtual string Protocol { get { return Get<string>(OwinKeys.RequestProtocol); } set { Set(OwinKeys.RequestProtocol, value); } }

        public virtual IReadableStringCollection Query
        {
            get
            {
                // The parsed query is kept in the environment as long as the query string is unchanged.
                string text = Get<string>(OwinKeys.RequestQueryString) ?? string.Empty;
                var cached = Get<Tuple<string, IReadableStringCollection>>("Microsoft.Owin.Query#cache");
                if (cached == null || cached.Item1 != text)
                {
                    cached = Tuple.Create(text, (IReadableStringCollection)new ReadableStringCollection(ReadableStringCollection.Parse(text)));
                    Set("Microsoft.Owin.Query#cache", cached);
                }
                return cached.Item2;
            }
        }

        public virtual Uri Uri
        {
            get { return new Uri(Scheme + Uri.SchemeDelimiter + Host.ToUriComponent() + PathBase.ToUriComponent() + Path.ToUriComponent() + QueryString.ToUriComponent()); }
        }

        public virtual IHeaderDictionary Headers
        {
            get { return new HeaderDictionary(Get<IDictionary<string, string[]>>(OwinKeys.RequestHeaders)); }
        }

        public virtual RequestCookieCollection Cookies
        {
            get { return new RequestCookieCollection(RequestCookieCollection.Parse(Headers.GetValues("Cookie"))); }
        }

        public virtual string ContentType { get { return Headers.Get("Content-Type"); } set { Headers.Set("Content-Type", value); } }
        public virtual string Accept { get { return Headers.Get("Accept"); } set { Headers.Set("Accept", value); } }
        public virtual string RemoteIpAddress { get { return Get<string>(OwinKeys.RemoteIpAddress); } set { Set(OwinKeys.RemoteIpAddress, value); } }
        public virtual int? RemotePort { get { return ParsePort(Get<string>(OwinKeys.RemotePort)); } set { Set(OwinKeys.RemotePort, value?.ToString()); } }
        public virtual string LocalIpAddress { get { return Get<string>(OwinKeys.LocalIpAddress); } set { Set(OwinKeys.LocalIpAddress, value); } }
        public virtual int? LocalPort { get { return ParsePort(Get<string>(OwinKeys.LocalPort)); } set { Set(OwinKeys.LocalPort, value?.ToString()); } }
        public virtual Stream Body { get { return Get<Stream>(OwinKeys.RequestBody); } set { Set(OwinKeys.RequestBody, value); } }
        public virtual CancellationToken CallCancelled { get { return Get<CancellationToken>(OwinKeys.CallCancelled); } set { Set(OwinKeys.CallCancelled, value); } }
        public virtual IPrincipal User { get { return Get<IPrincipal>(OwinKeys.User); } set { Set(OwinKeys.User, value); } }

        /// <summary>
        /// Reads an url-encoded form body once and keeps it in the environment. Under System.Web the form
        /// ASP.NET already parsed is used.
        /// </summary>
        public virtual async Task<IFormCollection> ReadFormAsync()
        {
            var form = Get<IFormCollection>("Microsoft.Owin.Form#collection");
            if (form != null)
            {
                return form;
            }

            var readForm = Get<Func<IFormCollection>>(OwinKeys.HostReadForm);
            if (readForm != null)
            {
                form = readForm();
            }
            else
            {
                string text = string.Empty;
                if (Body != null)
                {
                    using (var reader = new StreamReader(Body, Encoding.UTF8, true, 4 * 1024, leaveOpen: true))
                    {
                        text = await reader.ReadToEndAsync();
                    }
                }
                form = new FormCollection(ReadableStringCollection.Parse(text));
            }
            Set("Microsoft.Owin.Form#collection", form);
            return form;
        }

        public virtual T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public virtual IOwinRequest Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }

        private static int? ParsePort(string value)
        {
            int port;
            return int.TryParse(value, out port) ? port : (int?)null;
        }
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse()
            : this(new OwinContext().Environment)
        {
        }

        public OwinResponse(IDictionary<string, object> environment)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            Environment = environment;
        }

        public virtual IDictionary<string, object> Environment { get; private set; }
        public virtual IOwinContext Context { get { return new OwinContext(Environment); } }

        public virtual int StatusCode
        {
            get
            {
                object value;
                return Environment.TryGetValue(OwinKeys.ResponseStatusCode, out value) && value is int ? (int)value : 200;
            }
            set { Set(OwinKeys.ResponseStatusCode, value); }
        }

        public virtual string ReasonPhrase { get { return Get<string>(OwinKeys.ResponseReasonPhrase); } set { Set(OwinKeys.ResponseReasonPhrase, value); } }
        public virtual string Protocol { get { return Get<string>(OwinKeys.ResponseProtocol); } set { Set(OwinKeys.ResponseProtocol, value); } }

        public virtual IHeaderDictionary Headers
        {
            get { return new HeaderDictionary(Get<IDictionary<string, string[]>>(OwinKeys.ResponseHeaders)); }
        }

        public virtual ResponseCookieCollection Cookies { get { return new ResponseCookieCollection(Headers); } }

        public virtual long? ContentLength
        {
            get
            {
                long length;
                return long.TryParse(Headers.Get("Content-Length"), out length) ? length : (long?)null;
            }
            set { Headers.Set("Content-Length", value?.ToString()); }
        }

        public virtual string ContentType { get { return Headers.Get("Content-Type"); } set { Headers.Set("Content-Type", value); } }

        public virtual DateTimeOffset? Expires
        {
            get
            {
                DateTimeOffset value;
                return DateTimeOffset.TryParse(Headers.Get("Expires"), out value) ? value : (DateTimeOffset?)null;
            }
            set { Headers.Set("Expires", value?.ToString("r")); }
        }

        public virtual string ETag { get { return Headers.Get("ETag"); } set { Headers.Set("ETag", value); } }
        public virtual Stream Body { get { return Get<Stream>(OwinKeys.ResponseBody); } set { Set(OwinKeys.ResponseBody, value); } }

        /// <summary>Runs the callback when the host is about to send the headers (or at once when the host has no such hook).</summary>
        public virtual void OnSendingHeaders(Action<object> callback, object state)
        {
            var register = Get<Action<Action<object>, object>>(OwinKeys.OnSendingHeaders);
            if (register == null)
                throw new NotSupportedException("The host does not support OnSendingHeaders.");
            register(callback, state);
        }

        public virtual void Redirect(string location)
        {
            StatusCode = 302;
            Headers.Set("Location", location);
        }

        public virtual void Write(string text) { Write(Encoding.UTF8.GetBytes(text)); }
        public virtual void Write(byte[] data) { Write(data, 0, data.Length); }
        public virtual void Write(byte[] data, int offset, int count) { Body.Write(data, offset, count); }
        public virtual Task WriteAsync(string text) { return WriteAsync(text, CancellationToken.None); }
        public virtual Task WriteAsync(string text, CancellationToken token) { return WriteAsync(Encoding.UTF8.GetBytes(text), token); }
        public virtual Task WriteAsync(byte[] data) { return WriteAsync(data, CancellationToken.None); }
        public virtual Task WriteAsync(byte[] data, CancellationToken token) { return WriteAsync(data, 0, data.Length, token); }
        public virtual Task WriteAsync(byte[] data, int offset, int count, CancellationToken token) { return Body.WriteAsync(data, offset, count, token); }

        public virtual T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public virtual IOwinResponse Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    /// <summary>The OWIN environment keys used here.</summary>
    internal static class OwinKeys
    {
        public const string RequestMethod = "owin.RequestMethod";
        public const string RequestScheme = "owin.RequestScheme";
        public const string RequestPathBase = "owin.RequestPathBase";
        public const string RequestPath = "owin.RequestPath";
        public const string RequestQueryString = "owin.RequestQueryString";
        public const string RequestProtocol = "owin.RequestProtocol";
        public const string RequestHeaders = "owin.RequestHeaders";
        public const string RequestBody = "owin.RequestBody";
        public const string ResponseStatusCode = "owin.ResponseStatusCode";
        public const string ResponseReasonPhrase = "owin.ResponseReasonPhrase";
        public const string ResponseProtocol = "owin.ResponseProtocol";
        public const string ResponseHeaders = "owin.ResponseHeaders";
        public const string ResponseBody = "owin.ResponseBody";
        public const string CallCancelled = "owin.CallCancelled";
        public const string User = "server.User";
        public const string RemoteIpAddress = "server.RemoteIpAddress";
        public const string RemotePort = "server.RemotePort";
        public const string LocalIpAddress = "server.LocalIpAddress";
        public const string LocalPort = "server.LocalPort";
        public const string OnSendingHeaders = "server.OnSendingHeaders";
        public const string TraceOutput = "host.TraceOutput";
        public const string HostReadForm = "host.ReadForm";
    }
}
