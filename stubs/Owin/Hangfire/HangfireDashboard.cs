// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves: Hangfire's
// UseHangfireDashboard over IAppBuilder (the served Hangfire.Core netstandard2.0 library has the dashboard but not
// its OWIN host, which lives in the net46 library that needs the unserved Owin).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Hangfire.Dashboard;
using Microsoft.Owin;
using Owin;

namespace Hangfire
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseHangfireDashboard(this IAppBuilder builder, string pathMatch, DashboardOptions options)
        {
            return builder.UseHangfireDashboard(pathMatch, options, JobStorage.Current);
        }

        public static IAppBuilder UseHangfireDashboard(this IAppBuilder builder, string pathMatch, DashboardOptions options, JobStorage storage)
        {
            if (builder == null) throw new ArgumentNullException(nameof(builder));
            if (pathMatch == null) throw new ArgumentNullException(nameof(pathMatch));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (storage == null) throw new ArgumentNullException(nameof(storage));
            builder.Map(pathMatch, subApp => subApp.Use(typeof(OwinDashboardMiddleware), storage, options, DashboardRoutes.Routes));
            return builder;
        }
    }

    /// <summary>Finds the dashboard page of the path, checks the authorization filters (401, or 403 when signed in) and renders it.</summary>
    internal class OwinDashboardMiddleware : OwinMiddleware
    {
        private readonly JobStorage _storage;
        private readonly DashboardOptions _options;
        private readonly RouteCollection _routes;

        public OwinDashboardMiddleware(OwinMiddleware next, JobStorage storage, DashboardOptions options, RouteCollection routes)
            : base(next)
        {
            _storage = storage;
            _options = options;
            _routes = routes;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var dashboardContext = new OwinDashboardContext(_storage, _options, context);
            Tuple<IDashboardDispatcher, Match> findResult = _routes.FindDispatcher(context.Request.Path.Value);
            if (findResult == null)
            {
                await Next.Invoke(context);
                return;
            }

            foreach (IDashboardAuthorizationFilter filter in _options.Authorization ?? Enumerable.Empty<IDashboardAuthorizationFilter>())
            {
                if (!filter.Authorize(dashboardContext))
                {
                    Deny(context);
                    return;
                }
            }
            foreach (IDashboardAsyncAuthorizationFilter filter in _options.AsyncAuthorization ?? Enumerable.Empty<IDashboardAsyncAuthorizationFilter>())
            {
                if (!await filter.AuthorizeAsync(dashboardContext))
                {
                    Deny(context);
                    return;
                }
            }

            dashboardContext.UriMatch = findResult.Item2;
            await findResult.Item1.Dispatch(dashboardContext);
        }

        private static void Deny(IOwinContext context)
        {
            bool authenticated = context.Request.User != null && context.Request.User.Identity != null && context.Request.User.Identity.IsAuthenticated;
            context.Response.StatusCode = authenticated ? 403 : 401;
        }
    }

    internal sealed class OwinDashboardContext : DashboardContext
    {
        public OwinDashboardContext(JobStorage storage, DashboardOptions options, IOwinContext context)
            : base(storage, options)
        {
            Request = new OwinDashboardRequest(context);
            Response = new OwinDashboardResponse(context);
        }
    }

    internal sealed class OwinDashboardRequest : DashboardRequest
    {
        private readonly IOwinContext _context;

        public OwinDashboardRequest(IOwinContext context)
        {
            _context = context;
        }

        public override string Method { get { return _context.Request.Method; } }
        public override string Path { get { return _context.Request.Path.Value; } }
        public override string PathBase { get { return _context.Request.PathBase.Value; } }
        public override string LocalIpAddress { get { return _context.Request.LocalIpAddress; } }
        public override string RemoteIpAddress { get { return _context.Request.RemoteIpAddress; } }

        public override string GetQuery(string key)
        {
            return _context.Request.Query[key];
        }

        public override async Task<IList<string>> GetFormValuesAsync(string key)
        {
            IFormCollection form = await _context.Request.ReadFormAsync();
            return form.GetValues(key) ?? new List<string>();
        }
    }

    internal sealed class OwinDashboardResponse : DashboardResponse
    {
        private readonly IOwinContext _context;

        public OwinDashboardResponse(IOwinContext context)
        {
            _context = context;
        }

        public override string ContentType { get { return _context.Response.ContentType; } set { _context.Response.ContentType = value; } }
        public override int StatusCode { get { return _context.Response.StatusCode; } set { _context.Response.StatusCode = value; } }
        public override Stream Body { get { return _context.Response.Body; } }

        public override void SetExpire(DateTimeOffset? value)
        {
            _context.Response.Expires = value;
        }

        public override Task WriteAsync(string text)
        {
            return _context.Response.WriteAsync(text);
        }
    }
}
