/*
 * A StructureMap interceptor policy that wraps resolved interface services in profiling proxies.
 * For each plugin type, DetermineInterceptors yields at most one interceptor. It does so only for
 * interfaces that pass the optional filter and are assignable to T. That interceptor hands each
 * built instance to DependencyLoggerFactory.CreateInterfaceProxy along with the profiling type
 * string given at construction.
 */
using QuasaRo.Core.Telemetry;
using StructureMap.Building;
using StructureMap.Building.Interception;
using StructureMap.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace QuasaRo.Core.Common
{
    public class ProfilingInterceptorPolicy<T> : IInterceptorPolicy
    {
        private readonly string _profilingType;
        private readonly Func<Type, bool> _filter;

        public ProfilingInterceptorPolicy(string profilingType, Func<Type, bool> filter = null)
        {
            _profilingType = profilingType;
            _filter = filter;
        }

        public string Description => "Adds profiling interceptors";

        public IEnumerable<IInterceptor> DetermineInterceptors(Type pluginType, Instance instance)
        {
            if (!pluginType.IsInterface)
            {
                yield break;
            }

            // A null filter lets every interface through; otherwise the filter must return true
            // for the type to be wrapped.
            if (_filter != null && !_filter(pluginType))
            {
                yield break;
            }

            if(typeof(T).IsAssignableFrom(pluginType))
            {
                // The lambda x => CreateInterfaceProxy<pluginType>(x, profilingType) is built as
                // an expression tree because pluginType is known only at runtime, so the
                // interceptor type and method are closed by reflection.
                var interceptorType = typeof(FuncInterceptor<>).MakeGenericType(pluginType);
                var method = typeof(DependencyLoggerFactory).GetMethod(nameof(DependencyLoggerFactory.CreateInterfaceProxy)).MakeGenericMethod(pluginType);
                var param = Expression.Parameter(pluginType, "x");
                var profileTypeArg = Expression.Constant(_profilingType);
                var call = Expression.Call(method, param, profileTypeArg);
                var returnedLmbda = Expression.Lambda(typeof(Func<,>).MakeGenericType(pluginType, pluginType), call, param);

                yield return Activator.CreateInstance(interceptorType, returnedLmbda, null) as IInterceptor;
            }
        }
    }
}
