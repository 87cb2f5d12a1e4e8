/*
 * Maps CLR types to numeric ids through the shared two-way ApplicationInstance.TypeRegistrations
 * map and stores a new registration row when a type is not yet known. Registered types can also be
 * turned back into objects: every registered type assignable to a requested T is instantiated and,
 * if it is an ICorePlugin, initialised with the core service factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    internal class TypeRegistrationService : ServiceBase, IInnerTypeRegistrationService
    {
        public TypeRegistrationService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual int GetTypeId(Type type)
        {
            int typeId;
            // Looks up by type, the second side of the two-way map; GetType(int) below looks up by
            // id, the first side.
            if (!ApplicationInstance.TypeRegistrations.TryGetBySecond(type, out typeId))
            {
                var typeRegistration = new DbTypeRegistration
                {
                    Type = type.AssemblyUnqualifiedName(),
                    Configuration = string.Empty
                };
                // The new id is read from the entity after Store, so Store must fill in Id; the
                // registration starts with an empty Configuration.
                TypeRegistrationRepository.Store(typeRegistration);
                typeId = typeRegistration.Id;
            }
            return typeId;
        }

        public virtual string GetConfiguration(Type type)
        {
            // Reads from the repository rather than the cached map; returns null when no
            // registration exists for the type.
            var registration = TypeRegistrationRepository.Get(type);
            return registration != null ? registration.Configuration : null;
        }

        /// <summary>
        /// This overload takes an id, so the parameterless object.GetType() is unaffected. It
        /// returns null for an id that is not in the map.
        /// </summary>
        public virtual Type GetType(int id)
        {
            Type registeredType;
            if (ApplicationInstance.TypeRegistrations.TryGetByFirst(id, out registeredType))
            {
                return registeredType;
            }
            return null;
        }

        public virtual IList<T> GetInstances<T>()
        {
            // Plugins are initialised with the ICoreServiceFactory from IVObjectFactory, not with
            // this service's ServiceFactory.
            var serviceFactory = IVObjectFactory.GetInstance<ICoreServiceFactory>();
            return
                ApplicationInstance.TypeRegistrations.Values.Where(registeredType => typeof(T).IsAssignableFrom(registeredType))
                                   .ToList()
                                   .Select(matchingType => GetTypeInstance<T>(matchingType, serviceFactory))
                                   .ToList();
        }

        private static T GetTypeInstance<T>(Type type, IServiceFactory serviceFactory)
        {
            // Requires a public parameterless constructor; a type without one makes Activator
            // throw and the whole GetInstances call fails.
            object instance = Activator.CreateInstance(type);
            (instance as ICorePlugin)?.Init(serviceFactory);
            return (T)instance;
        }
    }
}
