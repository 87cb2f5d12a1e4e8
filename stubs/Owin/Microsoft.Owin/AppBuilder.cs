// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Builder.AppBuilder, which chains the middleware given to Use into one AppFunc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : IAppBuilder
    {
        /// <summary>Property the host sets to the app that runs after the last middleware.</summary>
        public const string DefaultAppKey = "builder.DefaultApp";

        private static readonly AppFunc NotFound = env =>
        {
            env["owin.ResponseStatusCode"] = 404;
            return Task.FromResult(0);
        };

        private readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();
        private readonly IDictionary<string, object> _properties;

        public AppBuilder()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        private AppBuilder(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <summary>Branches share the properties of the builder they come from (as in Katana).</summary>
        public IAppBuilder New()
        {
            return new AppBuilder(_properties);
        }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null) throw new ArgumentNullException(nameof(middleware));
            _middleware.Add(ToFactory(middleware, args ?? new object[0]));
            return this;
        }

        public object Build(Type returnType)
        {
            if (returnType != null && returnType != typeof(AppFunc) && returnType != typeof(object))
                throw new NotSupportedException("Only " + typeof(AppFunc) + " can be built.");

            object defaultApp;
            AppFunc app = _properties.TryGetValue(DefaultAppKey, out defaultApp) && defaultApp is AppFunc
                ? (AppFunc)defaultApp
                : NotFound;
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                app = _middleware[i](app);
            }
            return app;
        }

        private static Func<AppFunc, AppFunc> ToFactory(object middleware, object[] args)
        {
            var factory = middleware as Func<AppFunc, AppFunc>;
            if (factory != null)
            {
                return factory;
            }

            var type = middleware as Type;
            if (type != null)
            {
                return ToFactory(type, args);
            }

            var del = middleware as Delegate;
            if (del != null)
            {
                // Func<AppFunc, arg1, ..., AppFunc>
                return next => (AppFunc)del.DynamicInvoke(new object[] { next }.Concat(args).ToArray());
            }

            throw new NotSupportedException("Middleware of type " + middleware.GetType() + " is not supported.");
        }

        private static Func<AppFunc, AppFunc> ToFactory(Type type, object[] args)
        {
            foreach (ConstructorInfo ctor in type.GetConstructors())
            {
                ParameterInfo[] parameters = ctor.GetParameters();
                if (parameters.Length != args.Length + 1 || !ArgumentsFit(parameters, args))
                {
                    continue;
                }

                if (parameters[0].ParameterType == typeof(OwinMiddleware))
                {
                    return next =>
                    {
                        var instance = (OwinMiddleware)ctor.Invoke(new object[] { new AppFuncTransition(next) }.Concat(args).ToArray());
                        return env => instance.Invoke(new OwinContext(env));
                    };
                }

                if (parameters[0].ParameterType == typeof(AppFunc))
                {
                    MethodInfo invoke = type.GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
                    if (invoke == null)
                        throw new NotSupportedException(type + " has no Invoke(IDictionary<string, object>) method.");
                    return next =>
                    {
                        object instance = ctor.Invoke(new object[] { next }.Concat(args).ToArray());
                        return env => (Task)invoke.Invoke(instance, new object[] { env });
                    };
                }
            }
            throw new NotSupportedException("No suitable constructor found on middleware " + type + ".");
        }

        private static bool ArgumentsFit(ParameterInfo[] parameters, object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                Type parameterType = parameters[i + 1].ParameterType;
                if (args[i] == null ? parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null : !parameterType.IsInstanceOfType(args[i]))
                    return false;
            }
            return true;
        }

        /// <summary>Lets an OwinMiddleware call the AppFunc that follows it.</summary>
        private sealed class AppFuncTransition : OwinMiddleware
        {
            private readonly AppFunc _next;

            public AppFuncTransition(AppFunc next) : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _next(context.Environment);
            }
        }
    }
}
