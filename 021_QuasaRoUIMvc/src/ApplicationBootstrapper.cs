/*
 * Runs the web application's startup and shutdown through one shared instance. The private
 * constructor runs once for the static Instance and builds a generic host with its configuration,
 * services and logging. Start then configures the StructureMap container and application settings
 * under a lock, and records any failure through FailInitialization instead of throwing.
 * Registering with the hosting environment makes ASP.NET call the explicit IRegisteredObject.Stop
 * on shutdown, which logs the runtime's shutdown reason and then runs Stop. The public redirect
 * methods check the current request and send root requests to setup pages, or unload the app
 * domain, when initialization failed or the database schema is out of date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using QuasaRo.Abstractions;
using QuasaRo.Client;
using QuasaRo.Client.Extensions.DependencyInjection;
using QuasaRo.Client.Web.Extensions.DependencyInjection;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Extensions.DependencyInjection;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Web.Extensions.DependencyInjection;
using QuasaRo.Core;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.Extensions;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.License;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Mail;
using QuasaRo.Core.Mail.Extensions.DependencyInjection;
using QuasaRo.Core.Platform;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Search.Azure;
using QuasaRo.Core.Service;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.UI.Mvc.Configuration;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Extensions.DependencyInjection;
using QuasaRo.UI.Mvc.Resources;
using QuasaRo.UI.Mvc.Util;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security.Cookies;
using Owin;
using StructureMap;
using StructureMap.Pipeline;
using ApplicationSettings = QuasaRo.Core.Configuration.ApplicationSettings;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace QuasaRo.UI.Mvc
{
    public class ApplicationBootstrapper: IRegisteredObject
    {
        /// <summary>
        /// Logger
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationBootstrapper));
        /// <summary>
        /// Instance
        /// </summary>
        public static readonly ApplicationBootstrapper Instance = new ApplicationBootstrapper();

        /// <summary>
        /// The lock guards Start and Stop. _started and _stopped are set once and never reset, so
        /// calling Start after Stop returns without doing anything.
        /// </summary>
        private readonly object _lockObject;
        private bool _started, _stopped;
        private readonly ILog _log;
        private readonly IHost _appHost;
        /// <summary>
        /// Set in UTC each time StartApplication runs, and RedirectToSetupIfNotConfigured measures
        /// its auto-restart timeout from it. It stays null until Start has run.
        /// </summary>
        private DateTime? _lastStart;

        /// <summary>
        /// Private, so the static Instance is the only object. The host is therefore built during
        /// type initialization, before Start is ever called.
        /// </summary>
        private ApplicationBootstrapper()
        {
            _lockObject = new object();
            InitializationErrors = new List<QuasaRoInitializationException>();
            Trace.TraceInformation("ApplicationBootstrapper instanced");
            // The physical path of the site root serves as the host's content root and as the
            // folder searched for the log4net files.
            var contentRoot = HostingEnvironment.MapPath("/");
            _appHost = Host.CreateDefaultBuilder()
                .UseContentRoot(contentRoot)
                .ConfigureAppConfiguration((builder)=>
                {
                    // The file is optional and reloaded when it changes. The two QuasaRo sources
                    // are added after it, so any keys they supply override the same keys from
                    // appsettings.json.
                    builder.AddJsonFile("appsettings.json", true, true);
                    builder.AddQuasaRoClientNetFrameworkConfiguration();
                    builder.AddQuasaRoCommonNetFrameworkConfiguration();
                })
                .ConfigureServices((_,services) =>
                {
                    services.AddQuasaRoUiCors();
                    services.AddQuasaRoUiCommon();
                    services.AddQuasaRoUiAllowedFiles();
                    services.AddMemoryCache();
                    services.AddQuasaRoCommonWeb();
                    services.AddQuasaRoClientWeb();
                    services.AddSingleton<IClientFactory, InProcClientFactory>();
                    services.AddMailService();
                    services.AddSingleton<IAllowedFileCheckHelper, AllowedFileCheckHelperUi>();
                })
                .ConfigureLogging((context, logging) =>
                {
                    // Uses log4net.config when it exists under the content root and otherwise
                    // log4net_default.config.
                    var log4NetConfig = ConfigureLog4NetAndWatchIfExists(contentRoot, "log4net.config", "log4net_default.config");
                    //configure for net framework
                    logging.AddLog4Net(log4NetConfig);
                    
                    //if useApplicationInsights is not disabled then add Application Insights logging
                    if (context.Configuration.GetSection("QuasaRo:Common")?.Get<QuasaRoCommonOptions>()?.ApplicationInsightsDisabled != true)
                    {
                        // Application Insights is added unless ApplicationInsightsDisabled is
                        // explicitly true. Because the test is != true, a missing section or null
                        // options still enable it.
                        logging.AddApplicationInsights();
                    }

                    //configure memory logger
                    MemoryLogFactory.Provider = new EventLoggerProvider();
                    // The provider is kept in the static MemoryLogFactory.Provider and also
                    // registered with the host. TryAddEnumerable skips it if the same provider
                    // type is already registered.
                    logging.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider>(MemoryLogFactory.Provider));
                })
                .Build();
            
            // Called only after Build, because it works on the built service provider.
            _appHost.Services.BootstrapQuasaRoCore();

            // True only when the mail service options are present and IsValid returns true. A null
            // Value leaves it false.
            QuasaRoHostUtil.DigitalConsentActive = _appHost.Services.GetRequiredService<IOptions<MailServiceOptions>>()?.Value?.IsValid() == true;
            Log.Debug($"DigitalConsentActive:{QuasaRoHostUtil.DigitalConsentActive}");
            _log = LogManager.GetLogger(typeof(ApplicationBootstrapper));
            _log.Debug($"ApplicationBootstrap started");
            _log.Debug($"ContentRoot:{contentRoot}");
            // Reads the default log level and the Application Insights flag back from the built
            // host, so the startup log shows which configuration took effect.
            var defaultLevel = _appHost.Services.GetRequiredService<IConfiguration>()["Logging:LogLevel:Default"];
            _log.Debug($"Logging default level:{defaultLevel}");
            var options = _appHost.Services.GetRequiredService<IOptions<QuasaRoCommonOptions>>();
            _log.Debug($"AI disabled:{options?.Value?.ApplicationInsightsDisabled.ToString() ?? "null"}");
        }
        /// <summary>
        /// Returns the first listed file that exists under folder. When none exist it falls back to
        /// the first name, and with no names at all the name is null. Example: with only
        /// log4net_default.config on disk, log4net.config is skipped and log4net_default.config is
        /// returned. Watch is always true, so log4net reloads the file when it changes.
        /// </summary>
        private Log4NetProviderOptions ConfigureLog4NetAndWatchIfExists(string folder, params string[] fileNames)
        {
            var log4NetConfigFileName = fileNames.FirstOrDefault();
            foreach (var s in fileNames)
            {
                var fileInfo = new FileInfo(Path.Combine(folder, s));
                if (fileInfo.Exists)
                {
                    log4NetConfigFileName = s;
                    break;
                }
            }
            return new Log4NetProviderOptions
            {
                Log4NetConfigFileName = log4NetConfigFileName,
                Watch = true
            };
        }
        /// <summary>
        /// Application start
        /// </summary>
        public void Start()
        {
            // Together, the lock and the _started flag mean that concurrent or repeated calls run
            // StartApplication only once.
            lock (_lockObject)
            {
                if (_started)
                {
                    _log.Debug("Application already started");
                    return;
                }
                _started = true;
                // Registering lets the hosting environment call IRegisteredObject.Stop when the
                // app domain shuts down.
                HostingEnvironment.RegisterObject(this);
                StartApplication();
                _log.Debug("Application started");
            }
        }
        /// <summary>
        /// Application stop
        /// </summary>
        public void Stop()
        {
            // Follows the same pattern as Start. The host is disposed only after StopApplication
            // has run, and unregistering comes last.
            lock (_lockObject)
            {
                if (_stopped)
                {
                    _log.Debug("Application already stopped");
                    return;
                }
                _stopped = true;
                _log.Debug("Stopping application");
                StopApplication();
                _log.Debug("Application stopped");
                _appHost?.Dispose();
                HostingEnvironment.UnregisterObject(this);
            }
        }
        /// <summary>
        /// Called by ASP.NET hosting on shutdown. The immediate flag is not used; the reason is
        /// logged before the normal Stop runs.
        /// </summary>
        void IRegisteredObject.Stop(bool immediate)
        {
            LogShutdownReason();
            Stop();
        }

        /// <summary>
        /// Reads HttpRuntime's private static _theRuntime field and its private _shutDownMessage
        /// and _shutDownStack fields by reflection, because these are not public. Each field read
        /// has its own try, so a failure on one still logs the other. The outer catch keeps any
        /// error from escaping into shutdown.
        /// </summary>
        private void LogShutdownReason()
        {
            try
            {
                var theRuntime = typeof(HttpRuntime).InvokeMember(
                    "_theRuntime",
                    BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField,
                    null, null, null) as HttpRuntime;
                if (theRuntime == null)
                {
                    _log.Warn("Application is shutting down, no HttpRuntime is present");
                    return;
                }
                var type = theRuntime.GetType();

                string shutdownMessage = null;
                string stackTrace = null;
                try
                {
                    shutdownMessage = (string)type.InvokeMember(
                        "_shutDownMessage",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField,
                        null, theRuntime, null);
                }
                catch (Exception exc)
                {
                    _log.Error("Failed to get shutdown message", exc);
                }
                try
                {
                    stackTrace = (string)type.InvokeMember(
                        "_shutDownStack",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField,
                        null, theRuntime, null);
                }
                catch (Exception exc)
                {
                    _log.Error("Failed to get shutdown stack", exc);
                }
                // Either part is null if its read failed, and concatenation then treats it as an
                // empty string.
                _log.Warn("HttpRuntime Shutdown: " + shutdownMessage + "\r\n\r\n" + stackTrace);
            }
            catch (Exception e)
            {
                _log.Error("Failed to log shutdown reason", e);
            }
        }
        /// <summary>
        ///InitializationSuccessful
        /// </summary>
        public bool InitializationSuccessful { get; private set; }

        /// <summary>
        /// InitializationSuccessful is set to true first, so that any later FailInitialization call
        /// can turn it false. Exceptions here are caught and recorded rather than thrown to the
        /// caller.
        /// </summary>
        private void StartApplication()
        {
            _log.Debug("StartApplication");
            _lastStart = DateTime.UtcNow;
            try
            {
                InitializationSuccessful = true;
                // Subscribed here and removed in StopApplication, so unhandled exceptions are
                // logged only while the application runs.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
                // Stops the MVC anti-forgery helper from adding an X-Frame-Options header to
                // responses.
                System.Web.Helpers.AntiForgeryConfig.SuppressXFrameOptionsHeader = true;
                // the local sign-ins (membership, identity) give a name identifier but no identity provider claim
                System.Web.Helpers.AntiForgeryConfig.UniqueClaimTypeIdentifier = System.Security.Claims.ClaimTypes.NameIdentifier;
                // ConfigureStructureMap catches its own exceptions, so a container failure does
                // not stop the steps below. They may then fail as well and be recorded too.
                ConfigureStructureMap();

                // The setting is applied only when it is positive and the registered cache is the
                // concrete ApplicationInstanceCache. A zero or negative value leaves the cache at
                // its own default.
                if (ApplicationSettings.Instance.SystemFormatMaxCount > 0 && IVObjectFactory.GetInstance<IApplicationInstanceCache>() is ApplicationInstanceCache appInstanceCache)
                {
                    appInstanceCache.SystemFormatMaxCount = ApplicationSettings.Instance.SystemFormatMaxCount;
                }
                
                // Asks the type registration service for every IGenericPlugin instance. The result
                // is used only for the debug count.
                var genericPlugins = IVObjectFactory.GetInstance<ITypeRegistrationService>().GetInstances<IGenericPlugin>();
                _log.Debug($"Initialized {genericPlugins.Count} generic plugins");
            }
            catch (Exception exc)
            {
                FailInitialization("Application start failed", exc);
            }
        }
        /// <summary>
        /// Stop Application
        /// </summary>
        private void StopApplication()
        {
            // Stops the application first, then detaches the unhandled-exception handler that
            // StartApplication added.
            Application.Stop();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException;
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The as cast gives null when the thrown object is not an Exception, and then only
                // the message is logged. The empty catch keeps a logging failure from raising a
                // second exception inside the handler.
                _log.Error($"Unhandled exception. Terminating: {e.IsTerminating}", e.ExceptionObject as Exception);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// InitializationErrors
        /// </summary>
        public IList<QuasaRoInitializationException> InitializationErrors { get; }
        /// <summary>
        /// Fail initialization
        /// </summary>
        public void FailInitialization(string message, Exception exception)
        {
            // Each call turns InitializationSuccessful false, which makes root requests go to
            // setup. It also appends to InitializationErrors, which is never cleared. The method
            // is public, so callers outside this class can report failures too.
            InitializationSuccessful = false;
            _log.Error(message, exception);
            InitializationErrors.Add(new QuasaRoInitializationException(message, exception));
        }

        /// <summary>
        /// The steps run in order. UI registrations go in first and the MVC dependency resolver is
        /// pointed at the container. Cache, core service and platform configuration follow, and the
        /// explicit registrations below are added last.
        /// </summary>
        private void ConfigureStructureMap()
        {
            try
            {
                IVObjectFactory.Container.Configure<UiContainerConfigurator>();
                System.Web.Mvc.DependencyResolver.SetResolver(new StructureMapDependencyResolver(IVObjectFactory.Container));
                IVObjectFactory.Container.ConfigureObjectCacheAccordingToConfiguration();
                IVObjectFactory.Container.Configure<CoreServiceContainerConfigurator>();
                ServerPlatformService.ConfigureDependencyContainer(IVObjectFactory.Container);
                IVObjectFactory.Container.Configure(x =>
                {
                    // Use with an object registers that single instance. ScheduledJobHelper, by
                    // contrast, is built by the container and kept as a singleton.
                    x.For<IScheduledJobEngine>().Use(new HangfireScheduledJobEngine());
                    x.For<IScheduledJobHelper>().Use<ScheduledJobHelper>().SetLifecycleTo<SingletonLifecycle>();
                    x.For<IDistributedLockFactory>().Use(new HangfireDistributedLockFactory());
                    x.For<ILicenseActivator>().Use(new LicenseActivator());
                    // The license manager is given an empty provider list.
                    x.For<ILicenseManager>().Use(new LicenseManager(Array.Empty<ILicenseProvider>()));
                    // Add is used instead of Use, so all five environment info providers are
                    // registered side by side. The last three read machine, user and process
                    // environment variables.
                    x.For<IEnvironmentInfoProvider>().Add<EnvironmentInfoProvider>();
                    x.For<IEnvironmentInfoProvider>().Add<AzureEnvironmentInfoProvider>();
                    x.For<IEnvironmentInfoProvider>().Add(new EnvironmentVariableInfoProvider(EnvironmentVariableTarget.Machine));
                    x.For<IEnvironmentInfoProvider>().Add(new EnvironmentVariableInfoProvider(EnvironmentVariableTarget.User));
                    x.For<IEnvironmentInfoProvider>().Add(new EnvironmentVariableInfoProvider(EnvironmentVariableTarget.Process));
                    x.For<IResourceProvider>().Use<WebResourceProvider>().LifecycleIs<SingletonLifecycle>();
                    // A named instance built by the lambda and kept as a singleton. If the config
                    // file has no Search connection string, the engine is returned without one.
                    x.For<IAssetSearchEngine>().Use("initSearch", () =>
                    {
                        var engine = new AzureSearchEngine();

                        var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["Search"];
                        if (connectionString != null)
                        {
                            engine.ConnectionString = connectionString.ConnectionString;
                        }
                        return engine;
                    }).LifecycleIs<SingletonLifecycle>();
                });
                // The container dump is passed to the debug log as a delegate.
                _log.Debug(()=>"Structure map settings:"+Environment.NewLine+IVObjectFactory.Container.WhatDoIHave());
            }
            catch (Exception exception)
            {
                // A type load failure may arrive directly or wrapped one level deep, and only
                // these two cases are unpacked. For them the logged message is the outer message
                // followed by one line for each loader exception.
                var rtle = exception as ReflectionTypeLoadException ?? exception.InnerException as ReflectionTypeLoadException;
                if (rtle != null)
                {
                    var stringBuilder = new StringBuilder(rtle.Message + Environment.NewLine);
                    foreach (var loaderException in rtle.LoaderExceptions)
                    {
                        stringBuilder.AppendLine(loaderException.Message);
                    }
                    FailInitialization(stringBuilder.ToString(), exception);
                }
                else
                {
                    FailInitialization("StructureMap configuration failed", exception);
                }
            }
        }

        /// <summary>
        /// Redirect to setup page
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        public void RedirectToSetupIfNotConfigured(HttpRequest request, HttpResponse response)
        {
            // Acts only on the site root, meaning an empty path or "/". Other URLs pass through
            // even when initialization failed.
            var defaultUrl = request.Path == "/" || request.Path.Length == 0;
            if (!InitializationSuccessful && defaultUrl)
            {
                // _lastStart is null if Start never ran, and then no restart is attempted.
                if (_lastStart.HasValue)
                {
                    var timeSinceStart = DateTime.UtcNow.Subtract(_lastStart.Value);
                    var timeoutSinceStart = ApplicationSettings.Instance.AutoRestartOnStartupFailureTimeout;
                    // A zero or negative timeout turns auto-restart off. Example: with a 5-minute
                    // timeout and a failed start 6 minutes ago, 6 >= 5, so the app domain is
                    // unloaded and the next request starts fresh. The redirect below still runs
                    // for this request.
                    if (timeoutSinceStart > TimeSpan.Zero && timeSinceStart >= timeoutSinceStart)
                    {
                        Log.Warn("Restarting application since last start > " + TimeSpanUtil.Format(timeoutSinceStart) + "  (" + TimeSpanUtil.Format(timeSinceStart) + ")");
                        HttpRuntime.UnloadAppDomain();
                    }
                }
                response.Redirect("~/setup");
            }
        }

        /// <summary>
        /// Redirect to setup if database needs an upgrade
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        public void RedirectToSetupIfUpgradeDatabaseNeeded(HttpRequest request, HttpResponse response)
        {
            // The schema check runs on every call, before the path is tested.
            if (!DatabaseSchemeUpdater.IsUpdateNeeded(false))
            {
                return;
            }

            // Only root requests are redirected; other URLs continue normally.
            if (request.Path == "/" || request.Path.Length == 0)
            {
                Log.Debug($"RedirectToSetupIfUpgradeDatabaseNeeded");
                response.Redirect("~/setup/upgradedb");
            }
        }
        /// <summary>
        /// Restart if database is upgraded
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        public void RestartApplicationIfDatabaseIsUpgraded(HttpRequest request, HttpResponse response)
        {
            // After an upgrade the app domain is unloaded so that it restarts against the new
            // schema. The current request still gets a reply.
            if (DatabaseSchemeUpdater.DatabaseIsUpdated)
            {
                Log.Warn($"Application restart by database update was triggered by request {request.HttpMethod} {request.RawUrl}");
                HttpRuntime.UnloadAppDomain();
                // A GET is redirected to its own URL so the browser repeats it. Any other method
                // gets 503 and the response is ended, rather than being redirected.
                if (request.HttpMethod == "GET")
                {
                    response.Redirect(request.RawUrl);
                    return;
                }
                response.StatusCode = 503;
                response.End();
            }
        }
    }
}
