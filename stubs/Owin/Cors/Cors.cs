// Stand-in for the Owin / Microsoft.Owin (Katana) packages and Microsoft.AspNet.Cors / WebApi.Cors, which no
// registry serves: CorsPolicy (System.Web.Cors), the OWIN CORS middleware (Microsoft.Owin.Cors) and the Web API
// EnableCors attribute (System.Web.Http.Cors).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public CorsPolicy()
        {
            ExposedHeaders = new List<string>();
            Headers = new List<string>();
            Methods = new List<string>();
            Origins = new List<string>();
        }

        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyOrigin { get; set; }
        public IList<string> ExposedHeaders { get; private set; }
        public IList<string> Headers { get; private set; }
        public IList<string> Methods { get; private set; }
        public IList<string> Origins { get; private set; }
        public long? PreflightMaxAge { get; set; }
        public bool SupportsCredentials { get; set; }
    }
}

namespace System.Web.Http.Cors
{
    /// <summary>Marks a Web API controller or action with the CORS policy it allows.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
            : this(origins, headers, methods, null)
        {
        }

        public EnableCorsAttribute(string origins, string headers, string methods, string exposedHeaders)
        {
            Policy = new CorsPolicy();
            Fill(origins, Policy.Origins, () => Policy.AllowAnyOrigin = true);
            Fill(headers, Policy.Headers, () => Policy.AllowAnyHeader = true);
            Fill(methods, Policy.Methods, () => Policy.AllowAnyMethod = true);
            Fill(exposedHeaders, Policy.ExposedHeaders, () => { });
        }

        public CorsPolicy Policy { get; private set; }

        public Task<CorsPolicy> GetCorsPolicyAsync()
        {
            return Task.FromResult(Policy);
        }

        private static void Fill(string value, IList<string> list, Action any)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (value == "*")
            {
                any();
                return;
            }
            foreach (string item in value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0))
            {
                list.Add(item);
            }
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request);
    }

    public class CorsPolicyProvider : ICorsPolicyProvider
    {
        public CorsPolicyProvider()
        {
            PolicyResolver = request => Task.FromResult<CorsPolicy>(null);
        }

        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }

        public virtual Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request)
        {
            return PolicyResolver(request);
        }
    }

    public class CorsOptions
    {
        public static CorsOptions AllowAll
        {
            get
            {
                var policy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, AllowAnyOrigin = true, SupportsCredentials = true };
                return new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = r => Task.FromResult(policy) } };
            }
        }

        public ICorsPolicyProvider PolicyProvider { get; set; }
    }

    /// <summary>
    /// Answers CORS preflight requests (OPTIONS with Access-Control-Request-Method) from the policy, and adds the
    /// Access-Control-* headers to actual cross-origin requests the policy allows.
    /// </summary>
    public class CorsMiddleware
    {
        private readonly Func<IDictionary<string, object>, Task> _next;
        private readonly CorsOptions _options;

        public CorsMiddleware(Func<IDictionary<string, object>, Task> next, CorsOptions options)
        {
            if (next == null) throw new ArgumentNullException(nameof(next));
            if (options == null) throw new ArgumentNullException(nameof(options));
            _next = next;
            _options = options;
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            IOwinContext context = new OwinContext(environment);
            string origin = context.Request.Headers.Get("Origin");
            CorsPolicy policy = origin != null && _options.PolicyProvider != null
                ? await _options.PolicyProvider.GetCorsPolicyAsync(context.Request)
                : null;
            if (policy == null)
            {
                await _next(environment);
                return;
            }

            string requestedMethod = context.Request.Headers.Get("Access-Control-Request-Method");
            bool isPreflight = string.Equals(context.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase) && requestedMethod != null;
            bool originAllowed = policy.AllowAnyOrigin || policy.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase);

            if (isPreflight)
            {
                IList<string> requestedHeaders = context.Request.Headers.GetCommaSeparatedValues("Access-Control-Request-Headers") ?? new List<string>();
                bool methodAllowed = policy.AllowAnyMethod || policy.Methods.Contains(requestedMethod, StringComparer.OrdinalIgnoreCase);
                bool headersAllowed = policy.AllowAnyHeader || requestedHeaders.All(h => policy.Headers.Contains(h, StringComparer.OrdinalIgnoreCase));
                if (originAllowed && methodAllowed && headersAllowed)
                {
                    WriteOrigin(context, policy, origin);
                    context.Response.Headers.Set("Access-Control-Allow-Methods", policy.AllowAnyMethod ? requestedMethod : string.Join(",", policy.Methods));
                    if (requestedHeaders.Count > 0)
                    {
                        context.Response.Headers.Set("Access-Control-Allow-Headers", policy.AllowAnyHeader ? string.Join(",", requestedHeaders) : string.Join(",", policy.Headers));
                    }
                    if (policy.PreflightMaxAge.HasValue)
                    {
                        context.Response.Headers.Set("Access-Control-Max-Age", policy.PreflightMaxAge.Value.ToString());
                    }
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = 400;
                }
                return;
            }

            if (originAllowed)
            {
                WriteOrigin(context, policy, origin);
                if (policy.ExposedHeaders.Count > 0)
                {
                    context.Response.Headers.Set("Access-Control-Expose-Headers", string.Join(",", policy.ExposedHeaders));
                }
            }
            await _next(environment);
        }

        private static void WriteOrigin(IOwinContext context, CorsPolicy policy, string origin)
        {
            bool any = policy.AllowAnyOrigin && !policy.SupportsCredentials;
            context.Response.Headers.Set("Access-Control-Allow-Origin", any ? "*" : origin);
            if (policy.SupportsCredentials)
            {
                context.Response.Headers.Set("Access-Control-Allow-Credentials", "true");
            }
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            return app.Use(typeof(CorsMiddleware), options);
        }
    }
}
