/*
 * Holds a process-wide factory that creates the security manager lazily, the first time
 * SecurityManager is read. Configure replaces the factory and fills an empty Type and
 * Configuration from the QuasaRoSecurityManager connection string. Instance alone uses empty
 * settings, which yield a MembershipSecurityManager initialized with null, so connection-string
 * settings apply only after Configure. Creating the manager also hands it to
 * ClientSecurityManagerFactory.
 */
using System;
using System.Configuration;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.Web.Security
{
  public class SecurityManagerFactory
  {
    // ReSharper disable once InconsistentNaming
    private static readonly ILog Log = LogManager.GetLogger(typeof(SecurityManagerFactory));
    private readonly Lazy<ISecurityManager> _lazySecurityManager;

    public const string ConnectionStringName = "QuasaRoSecurityManager";

    private static SecurityManagerFactory _instance;

    public static SecurityManagerFactory Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = new SecurityManagerFactory(null);
        }
        return _instance;
      }
    }

    public ISecurityManager SecurityManager { get { return _lazySecurityManager.Value; } }

    private SecurityManagerFactory(SecurityManagerFactoryConfiguration factoryConfiguration)
    {
      if (factoryConfiguration == null)
      {
        factoryConfiguration = new SecurityManagerFactoryConfiguration();
      }

      Log.Debug("Creating SecurityManager factory  " + factoryConfiguration.Type);

      // Lazy defers activation and Initialize until SecurityManager is first read, and its default
      // mode is thread-safe, so this body runs once per factory.
      _lazySecurityManager = new Lazy<ISecurityManager>(() =>
      {
        ISecurityManager instance;
        // A non-blank Type is activated by name through ActivatorUtil; a blank one falls back to
        // MembershipSecurityManager.
        if (!string.IsNullOrWhiteSpace(factoryConfiguration.Type))
        {
          instance = ActivatorUtil.CreateInstance<ISecurityManager>(factoryConfiguration.Type);
        }
        else
        {
          instance = new MembershipSecurityManager();
        }

        Log.Debug("Creating SecurityManager " + instance.GetType().Name);

        // This is null when Configuration is blank, and Initialize then receives null.
        var configuration = factoryConfiguration.GenerateSecurityManagerConfiguration();

        Log.Debug("Configuring SecurityManager " + (configuration?.ToString() ?? "null"));

        instance.Initialize(configuration);

        // The client-side factory shares this same instance.
        ClientSecurityManagerFactory.Instance.ClientSecurityManager = instance;

        return instance;
      });
    }

    public static ConnectionStringSettings ConnectionStringSettings
    {
      get { return ConfigurationManager.ConnectionStrings[ConnectionStringName]; }
    }

    /// <summary>
    /// Configure the factory
    /// </summary>
    /// <param name="factoryConfiguration">If null the web.config will be used.</param>
    public static void Configure(SecurityManagerFactoryConfiguration factoryConfiguration)
    {
      if (factoryConfiguration == null)
      {
        factoryConfiguration = new SecurityManagerFactoryConfiguration();
      }

      // An explicit Type wins; only when it is empty are the provider name and connection string
      // of the "QuasaRoSecurityManager" entry used.
      if (string.IsNullOrEmpty(factoryConfiguration.Type))
      {
        var connectionSettings = ConnectionStringSettings;
        if (connectionSettings != null)
        {
          // ProviderName carries the manager type and ConnectionString its configuration text,
          // either a connection string or JSON.
          factoryConfiguration.Type = connectionSettings.ProviderName;
          factoryConfiguration.Configuration = connectionSettings.ConnectionString;
        }
      }

      _instance = new SecurityManagerFactory(factoryConfiguration);
    }

    public static string GetCookieName(string provider)
    {
      // Builds the cookie name by wrapping the provider name in a fixed prefix and suffix.
      return "Iv." + provider + ".v5.18" ;
    }
  }
}
