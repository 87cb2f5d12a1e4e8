/*
 * Chooses an object cache implementation from configuration and registers it in a StructureMap
 * container under the cache interfaces it implements. A configured name is resolved to a type,
 * created by reflection, and replaced by HttpRuntimeObjectCache.Default whenever a step yields
 * nothing. RegisterObjectCache then maps the instance to IObjectCache, IInProcessObjectCache and
 * IOutOfProcessObjectCache according to a CacheType flag mask. When no exception is caught, some
 * in-process cache always ends up registered.
 */
using System;
using System.Linq;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Core.Common.Logging;
using StructureMap;

namespace QuasaRo.Core.Platform {
    public static class ContainerExtensions {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ContainerExtensions));

        /// <summary>
        /// A null objectCacheType means the configured default provider; a name still null after
        /// that goes straight to the fallback.
        /// </summary>
        public static void ConfigureObjectCacheAccordingToConfiguration(this IContainer container, string objectCacheType = null) {
            try {
                if(objectCacheType == null) {
                    objectCacheType = QuasaRoCommonConfigUtil.Options.ObjectCache.DefaultProvider;
                }

                IObjectCache objectCache = null;
                if(objectCacheType != null) {
                    Log.Debug("Configuring ObjectCache of type " + objectCacheType);
                    // Names are matched exactly against configured providers, and the first match
                    // supplies the type name given to Type.GetType.
                    ProviderOptions providerOptions = QuasaRoCommonConfigUtil.Options.ObjectCache.Providers.Where(p => p.Name == objectCacheType).FirstOrDefault();
                    Type objectCacheReferencedType = null;
                    if(providerOptions != null) {
                        Log.Debug("Found provider " + providerOptions.Type);
                        objectCacheReferencedType = Type.GetType(providerOptions.Type);
                    } else {
                        Log.Warn("Did not find a matching provider for " + objectCacheType + ", trying to lookup type by name");
                        // Without a provider entry, the name itself is tried as a type name, so
                        // callers may pass either form.
                        objectCacheReferencedType = Type.GetType(objectCacheType);
                        if(objectCacheReferencedType == null) {
                            Log.Warn("Could not find type " + objectCacheType);
                        }
                    }
                    if(objectCacheReferencedType != null) {
                        // A type that does not implement IObjectCache yields null through the as
                        // cast and so takes the fallback below.
                        objectCache = Activator.CreateInstance(objectCacheReferencedType) as IObjectCache;
                        if(objectCache == null) {
                            Log.Warn("Could not create instance of ObjectCache type " + objectCacheType + ", falling back to HttpRuntimeObjectCache");
                        } else {
                            Log.Info("Using ObjectCache of type " + objectCacheType);
                        }
                    } else {
                        Log.Warn("Did not find a matching type for " + objectCacheType);
                    }
                } else {
                    Log.Debug("No ObjectCache type configured, falling back to HttpRuntimeObjectCache");
                }
                //Use a fallback for HttpRuntimeObjectCache
                if(objectCache == null) {
                    objectCache = HttpRuntimeObjectCache.Default;
                }
                container.RegisterObjectCache(objectCache);
                // When the chosen cache is not in-process, HttpRuntimeObjectCache.Default fills
                // only the IInProcessObjectCache slot, and IObjectCache keeps the chosen cache.
                IInProcessObjectCache ipObjectCache = objectCache as IInProcessObjectCache;
                if(ipObjectCache == null) {
                    ipObjectCache = HttpRuntimeObjectCache.Default;
                    container.RegisterObjectCache(ipObjectCache, CacheType.InProcess);
                }
            } catch(Exception ex) {
                // Any failure, including a throwing constructor, is logged and swallowed, so the
                // container may be left with no cache registered.
                Log.Error("Failed to configurer object cache", ex);
            }
        }

        public static void RegisterObjectCache(this IContainer container, IObjectCache objectCache, CacheType typesToRegister = CacheType.All) {
            // Each flag is tested on its own, so a mask with several flags registers under each
            // matching interface; a failed cast skips that interface.
            if ((typesToRegister & CacheType.IObjectCache) == CacheType.IObjectCache) {
                container.Configure(ce => ce.For<IObjectCache>().Use(objectCache));
            }
            if((typesToRegister & CacheType.InProcess) == CacheType.InProcess) {
                var inProcObjectCache = objectCache as IInProcessObjectCache;
                if (inProcObjectCache != null) {
                    container.Configure(ce => ce.For<IInProcessObjectCache>().Use(inProcObjectCache));
                }
            }
            if ((typesToRegister & CacheType.OutOfProcess) == CacheType.OutOfProcess) {
                var outOfProcObjectCache = objectCache as IOutOfProcessObjectCache;
                if (outOfProcObjectCache != null) {
                    container.Configure(ce => ce.For<IOutOfProcessObjectCache>().Use(outOfProcObjectCache));
                }
            }
        }
    }
}
