using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Configuration;
using StructureMap;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Registers, as singletons, the repositories of an assembly under each repository interface
    /// they implement. Classes derived from CachedRepositoryBase are not registered but handed to
    /// CacheInterceptorPolicy as the decorator of their interface. Where an interface has more than
    /// one implementation, the one named after it wins, or its ReadOnly variant in read-only mode.
    /// </summary>
    [CLSCompliant(false)]
    public class CachedRepositoryRegistry : Registry
    {
        public CachedRepositoryRegistry(Assembly assembly, Type baseInterface, params Type[] interfacesToIgnore)
        {
            var all = ReflectionUtil.FindAllConcreteImplementations(assembly, baseInterface, interfacesToIgnore);
            foreach (KeyValuePair<Type, List<Type>> entry in all)
            {
                var pluginType = entry.Key;
                if (pluginType.ContainsGenericParameters)
                    continue;
                var decorator = entry.Value.FirstOrDefault(IsCachedRepository);
                var implementation = ChooseImplementation(pluginType, entry.Value.Where(t => !IsCachedRepository(t)).ToList());
                if (implementation == null)
                    continue;
                For(pluginType).Use(implementation).Singleton();
                if (decorator != null)
                    CacheInterceptorPolicy.RegisterDecorator(pluginType, decorator);
            }
        }

        private static Type ChooseImplementation(Type pluginType, IList<Type> candidates)
        {
            if (candidates.Count <= 1)
                return candidates.FirstOrDefault();
            var name = pluginType.Name.StartsWith("I") ? pluginType.Name.Substring(1) : pluginType.Name;
            if (ApplicationSettings.Instance.IsReadOnly)
            {
                var readOnly = candidates.FirstOrDefault(t => t.Name == name.Replace("Repository", "ReadOnlyRepository"));
                if (readOnly != null)
                    return readOnly;
            }
            return candidates.FirstOrDefault(t => t.Name == name)
                   ?? candidates.FirstOrDefault(t => !t.Name.Contains("ReadOnly"))
                   ?? candidates[0];
        }

        private static bool IsCachedRepository(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(CachedRepositoryBase<>))
                    return true;
            }
            return false;
        }
    }
}
