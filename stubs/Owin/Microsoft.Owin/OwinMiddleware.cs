// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// OwinMiddleware, the Map branch middleware and OwinStartupAttribute.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    /// <summary>Names the class whose Configuration(IAppBuilder) method builds the pipeline of a web application.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
            : this(string.Empty, startupType, string.Empty)
        {
        }

        public OwinStartupAttribute(string friendlyName, Type startupType)
            : this(friendlyName, startupType, string.Empty)
        {
        }

        public OwinStartupAttribute(string friendlyName, Type startupType, string methodName)
        {
            FriendlyName = friendlyName;
            StartupType = startupType;
            MethodName = methodName;
        }

        public string FriendlyName { get; private set; }
        public Type StartupType { get; private set; }
        public string MethodName { get; private set; }
    }
}

namespace Microsoft.Owin.Mapping
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class MapMiddleware
    {
        private readonly AppFunc _next;
        private readonly AppFunc _branch;
        private readonly PathString _pathMatch;

        public MapMiddleware(AppFunc next, AppFunc branch, PathString pathMatch)
        {
            _next = next;
            _branch = branch;
            _pathMatch = pathMatch;
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            var context = new OwinContext(environment);
            PathString remainingPath;
            if (context.Request.Path.StartsWithSegments(_pathMatch, out remainingPath))
            {
                PathString pathBase = context.Request.PathBase;
                context.Request.PathBase = pathBase + _pathMatch;
                context.Request.Path = remainingPath;
                try
                {
                    await _branch(environment);
                }
                finally
                {
                    context.Request.PathBase = pathBase;
                    context.Request.Path = _pathMatch + remainingPath;
                }
            }
            else
            {
                await _next(environment);
            }
        }
    }
}
