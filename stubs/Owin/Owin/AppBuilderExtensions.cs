// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// the IAppBuilder extensions Use<T>, Use(Func), Run, Map and the logger factory.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Mapping;

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            return app.Use(typeof(T), args);
        }

        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>> middleware =
                next => env => handler(new OwinContext(env), () => next(env));
            return app.Use(middleware);
        }

        /// <summary>Ends the pipeline: later middleware is never called.</summary>
        public static void Run(this IAppBuilder app, Func<IOwinContext, Task> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>> middleware =
                next => env => handler(new OwinContext(env));
            app.Use(middleware);
        }
    }

    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            return app.Map(new PathString(pathMatch), configuration);
        }

        /// <summary>
        /// Requests whose path starts with pathMatch go to the branch (with pathMatch moved from Path to PathBase)
        /// and never come back to the main pipeline; the others go on.
        /// </summary>
        public static IAppBuilder Map(this IAppBuilder app, PathString pathMatch, Action<IAppBuilder> configuration)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (pathMatch.HasValue && pathMatch.Value.EndsWith("/", StringComparison.Ordinal))
                throw new ArgumentException("Path must not end with a '/'", nameof(pathMatch));

            // the middleware goes in before the branch is made (as Katana's), so a stage marker of the branch comes after it
            Func<IDictionary<string, object>, Task> branch = null;
            app.Use(typeof(MapMiddleware), new Func<IDictionary<string, object>, Task>(env => branch(env)), pathMatch);
            IAppBuilder branchBuilder = app.New();
            configuration(branchBuilder);
            branch = (Func<IDictionary<string, object>, Task>)branchBuilder.Build(typeof(Func<IDictionary<string, object>, Task>));
            return app;
        }
    }

    public static class AppBuilderLoggerExtensions
    {
        internal const string LoggerFactoryKey = "server.LoggerFactory";

        public static void SetLoggerFactory(this IAppBuilder app, ILoggerFactory loggerFactory)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Properties[LoggerFactoryKey] = loggerFactory;
        }

        public static ILoggerFactory GetLoggerFactory(this IAppBuilder app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            object value;
            return app.Properties.TryGetValue(LoggerFactoryKey, out value) ? value as ILoggerFactory : null;
        }

        public static ILogger CreateLogger(this IAppBuilder app, string name)
        {
            return (app.GetLoggerFactory() ?? LoggerFactory.Default).Create(name);
        }

        public static ILogger CreateLogger(this IAppBuilder app, Type component)
        {
            return app.CreateLogger(component.FullName);
        }

        public static ILogger CreateLogger<TType>(this IAppBuilder app)
        {
            return app.CreateLogger(typeof(TType));
        }
    }
}
