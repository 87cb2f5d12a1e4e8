using QuasaRo.Common.Data.Caching;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace QuasaRo.Core.Common.Extensions.DependencyInjection;

public static class QuasaRoHostUtil
{
    /// <summary>
    /// Static and mutable; neither bootstrap nor dispose resets it.
    /// </summary>
    public static bool DigitalConsentActive { get; set; } = false;
    /// <summary>
    /// Null until BootstrapQuasaRoCore runs and again after DisposeQuasaRoCore.
    /// </summary>
    public static IServiceProvider Services { get; internal set; }
}

/// <summary>
/// Contains internal bootstrapping services that QuasaRo requires.
/// These need to be set early on.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Initializes the QuasaRoCore service providers
    /// 
    /// * Logging
    /// * Caching
    /// * Security
    /// 
    /// This method should be called before any QuasaRo services are called
    /// and ideally at application startup time.
    /// </summary>
    /// <param name="services"></param>
    public static void BootstrapQuasaRoCore(this IServiceProvider services)
    {
        // Each GetRequiredService throws if the service is missing, so a failure partway through
        // leaves the earlier statics assigned.
        QuasaRoHostUtil.Services = services;
        var loggerFactory = services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        // Configured first so that wrappers created from here on log through the container's
        // factory.
        Logging.LogManager.Configure(loggerFactory);

        var clientSecurityManager = services.GetRequiredService<QuasaRo.Common.Security.IClientSecurityManager>();
        Security.ClientSecurityManagerFactory.Instance = new Security.ClientSecurityManagerFactoryConcrete(clientSecurityManager);

        MicroCache microCache = services.GetRequiredService<MicroCache>();
        IObjectCache objectCache = services.GetRequiredService<IObjectCache>();

        Cache.MicroCacheFactory.Instance = microCache;
        Cache.ObjectCacheFactory.ObjectCache = objectCache;

        // RolesCache.Instance is internal, so only this assembly can set it.
        Web.Security.RolesCache.Instance = services.GetRequiredService<QuasaRo.Common.Web.Security.IRolesCache>();

        Core.Common.Client.ClientFactory.Instance = services.GetRequiredService<QuasaRo.Client.IClientFactory>();
        QuasaRo.Client.ClientFactory.Instance = Core.Common.Client.ClientFactory.Instance;

    }

    /// <summary>
    /// Resets every static to null; later calls through RolesCache or ClientFactory then throw
    /// NullReferenceException, while logging falls back to NullLogger.
    /// </summary>
    public static void DisposeQuasaRoCore(this IServiceProvider services)
    {
        QuasaRoHostUtil.Services = null;
        Logging.LogManager.Configure(null);
        Security.ClientSecurityManagerFactory.Instance = null;
        Cache.MicroCacheFactory.Instance = null;
        Cache.ObjectCacheFactory.ObjectCache = null;
        Web.Security.RolesCache.Instance = null;

        Core.Common.Client.ClientFactory.Instance = null;
        QuasaRo.Client.ClientFactory.Instance = null;
    }



}
