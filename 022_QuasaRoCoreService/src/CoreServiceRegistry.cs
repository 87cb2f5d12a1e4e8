using System;
using System.Collections.Generic;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Util;
using StructureMap;
using StructureMap.Configuration.DSL;
using StructureMap.Pipeline;

namespace QuasaRo.Core.Service
{
    [CLSCompliant(false)]
    public class CoreServiceRegistry : Registry
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CoreServiceRegistry));

        public CoreServiceRegistry()
        {
            // First available service will be added to container.
            // Ignore all IService inherited interfaces.

            Dictionary<Type, Type> allServices = FindAllConcreteImplementations(typeof(IService), typeof(IServiceBase));
            // The profiling policy must be set before the services are registered, so that every
            // IService registration below gets the interceptor.
            if (QuasaRo.Common.Extensions.QuasaRoCommonConfigUtil.Options.ApplicationInsightsEnableProfiling)
            {
                Policies.Interceptors(new ProfilingInterceptorPolicy<IService>("Service"));
            }

            // Each interface maps to exactly one implementation, because the dictionary holds one
            // entry per key.
            foreach (KeyValuePair<Type, Type> service in allServices)
            {
                Type concreteType = service.Value;
                // Service factory uses transient and not singletons, this because a service type could populated multiple times if not. Example TransformJob and IGuiJobManager
                For(service.Key).Use(concreteType);
            }

            // OBS, using a singleton cache XmlFileMetadataDefinitionProvider to improve performance
            For<IMetadataDefinitionCache>().Use<MetadataDefinitionCache>().LifecycleIs<SingletonLifecycle>();
        }

        private Dictionary<Type, Type> FindAllConcreteImplementations(Type baseInterface, params Type[] interfacesToIgnore)
        {
            // Scans only the assembly that holds this registry, so implementations in other
            // assemblies are never found.
            var allTypes = ReflectionUtil.FindAllConcreteImplementations(GetType().Assembly, baseInterface, interfacesToIgnore);
            var returnDict = new Dictionary<Type, Type>();
            foreach (KeyValuePair<Type, List<Type>> kp in allTypes)
            {
                var implTypes = kp.Value;
                Type intefaceType = kp.Key;
                // Assumes every entry lists at least one type; an empty list would throw here. The
                // first type found is the one registered, and any later ones are only logged.
                var firstImplType = implTypes[0];
                if (implTypes.Count > 1)
                {
                    // Warn about this, it is probably a mistake that can be fixed.
                    for (int i = 1; i < implTypes.Count; i++)
                    {
                        var classToWarnAbout = implTypes[i];
                        // One warning for each extra implementation, so three classes for one
                        // interface give two warnings.
                        Log.Warn("Multiple implementations of service interface " + intefaceType.FullName + " found. Previously registered: " +
                                     firstImplType.FullName + " new item found: " + classToWarnAbout.FullName, null);
                    }
                }
                // Add throws on a duplicate key, but keys come from a keyed collection and so are
                // already distinct.
                returnDict.Add(intefaceType, firstImplType);
            }

            return returnDict;
        }

    }
}
