/*
 * Builds the OWIN pipeline and runs the one-time startup work of the web application. Start must
 * be called once with the app builder. It first sets up logging, telemetry and CORS. Then it adds
 * the consent cookie branch, the configured security manager and the /apiv2 OAuth branch, followed
 * by cookie storage, identity and operation context for all other requests. After the pipeline it
 * starts the job engine, fills in a default probe path, queues a database upgrade, prepares the
 * search index, registers queue dispatchers with ProcessQueuedOperationsJob and copies storage
 * configuration into the database. The shared settings helper is fetched first because the helper
 * methods below read and write it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.WebPages;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Telemetry;
using QuasaRo.UI.Mvc.Configuration;
using QuasaRo.UI.Mvc.Middleware;
using QuasaRo.UI.Mvc.Security;
using QuasaRo.UI.Mvc.Util;
using QuasaRo.Web.Security;
using Valnomex.CookieStorage;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNet.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Owin;

namespace QuasaRo.UI.Mvc
{
    public static class Application
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Application));
        /// <summary>
        /// Taken when the class is first initialized, which is no later than the first call to
        /// Start.
        /// </summary>
        public static readonly DateTime Started = DateTime.UtcNow;

        /// <summary>
        /// Stays null until every step of Start has returned, so it is null while startup runs and
        /// remains null if Start throws.
        /// </summary>
        public static DateTime? ApplicationStartupCompleted;
        /// <summary>The OAuth server's options as its middleware completed them (token formats); the implicit flow issues its tokens with them.</summary>
        public static OAuthAuthorizationServerOptions OAuthServerOptions { get; private set; }
        /// <summary>
        /// Set at the top of Start; the Init and search helpers below read and write it, so they
        /// only work after Start has assigned it.
        /// </summary>
        private static IDbApplicationSettingsHelper _dbApplicationSettingsHelper;
        public static void Start(IAppBuilder app)
        {
            _dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();

            Log.Debug($"Start init successful:{ApplicationBootstrapper.Instance.InitializationSuccessful}");

            app.SetLoggerFactory(new ValnomexLogFactory(typeof(Application).Assembly));

            app.UseInstanceSettings();

            if (QuasaRoCommonConfigUtil.Options.ApplicationInsightsDisabled)
            {
                TelemetryConfiguration.Active.DisableTelemetry = true;
            }

            // A bare "/" is replaced with the path of the bundled client script libraries; any
            // other configured value is kept as it is.
            if (QuasaRoCommonConfigUtil.Options.MediaRendererResourceServiceUrl == "/")
            {
                QuasaRoCommonConfigUtil.Options.MediaRendererResourceServiceUrl = "/scripts/quasaro-client-script/scripts/libs/";
            }
            TelemetryConfiguration.Active.TelemetryChannel.DeveloperMode = QuasaRoCommonConfigUtil.Options.ApplicationInsightsDeveloperMode;
            AppVersionTelemetryInitializer.AppVersion = typeof(Application).Assembly.GetName().Version.ToString();

            // CORS is registered before every mapped branch, so /consent and /apiv2 answer with
            // the policy built from the configured options as well.
            QuasaRoUiCorsPolicyProvider quasaRoUiCorsPolicyProvider = new QuasaRoUiCorsPolicyProvider(QuasaRoHostUtil.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<QuasaRoUiCorsOptions>>());
            CorsOptions corsOptions = quasaRoUiCorsPolicyProvider.GenerateCorsOptions();
            app.UseCors(corsOptions);

            // for backward compatibility, /shibboleth.sso
            app.Map("/shibboleth.sso", i => { });

            // Requests under /consent get their own cookie authentication type "ConsentUser" and a
            // consent operation context, and unauthenticated ones are redirected to /auth. The
            // branch ends here, so the security manager's authentication added below does not run
            // for them.
            app.Map("/consent", inner =>
            {
                var options = new CookieAuthenticationOptions
                {
                    AuthenticationType = "ConsentUser",
                    LoginPath = new PathString("/auth"),
                    CookieSameSite = HttpCookieSettingsUtil.SameSite,
                    CookieSecure = CookieSecureOption.SameAsRequest,
                    CookieName = global::QuasaRo.Web.Security.SecurityManagerFactory.GetCookieName("consent")
                };
                inner.UseCookieAuthentication(options);
                inner.UseConsentUserOperationContext();
            });

            // The security manager configuration comes from application settings and falls back to
            // the database value only when that setting is null. ConfigureAuth then adds its
            // middleware to the main pipeline.
            QuasaRo.Web.Security.SecurityManagerFactory.Configure(QuasaRo.Web.Security.SecurityManagerFactoryConfiguration.Parse(global::QuasaRo.Core.Configuration.ApplicationSettings.Instance.SecurityManagerFactoryConfiguration ?? _dbApplicationSettingsHelper.SecurityManagerFactoryConfiguration));
            global::QuasaRo.Web.Security.SecurityManagerFactory.Instance.SecurityManager.ConfigureAuth(app);

            // Map runs this lambda while Start runs, so OAuthServerOptions is assigned before
            // Start returns.
            app.Map("/apiv2", inner =>
            {
                // The same access token provider instance serves the authorization server, which
                // writes tokens, and bearer authentication, which reads them back, so both must
                // keep using this one object.
                var oauthBearerProvider = new IvOAuthAccessTokenProvider();
                // Access tokens last one hour, and with AllowInsecureHttp off the token and
                // authorize endpoints refuse plain HTTP requests.
                inner.UseOAuthAuthorizationServer(OAuthServerOptions = new OAuthAuthorizationServerOptions
                {
                    AllowInsecureHttp = false,
                    TokenEndpointPath = new PathString("/oauth/token"),
                    AuthorizeEndpointPath = new PathString("/oauth/authorize"),
                    AccessTokenExpireTimeSpan = TimeSpan.FromHours(1),
                    Provider = new IvOAuthAuthorizationServerProvider(),
                    AccessTokenProvider = oauthBearerProvider,
                    RefreshTokenProvider = new IvOAuthRefreshTokenProvider(),
                    AuthorizationCodeProvider = new IvOAuthAuthorizationCodeProvider()
                });

                // Active mode puts the bearer identity on every /apiv2 request without a challenge
                // naming this authentication type.
                inner.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
                {
                    AuthenticationMode = AuthenticationMode.Active,
                    AccessTokenProvider = oauthBearerProvider,
                    Provider = new IvOAuthBearerAuthenticationProvider()
                });

                // the branch ends the pipeline for /apiv2: the bearer's user becomes the QuasaRo user here too
                inner.UseIvSecurity(QuasaRoCommonConfigUtil.Options.IdentityPrefix);
                inner.UseOperationContext();
            });

            // Only requests outside the mapped branches reach these steps: cookie-stored models
            // first, then identity with the configured prefix, then the operation context.
            app.UseCookieStorage<Core.CommandLineParameters>();
            app.UseCookieStorage<Areas.Utility.Models.LogStreamModel>();
            app.UseIvSecurity(QuasaRoCommonConfigUtil.Options.IdentityPrefix);
            app.UseOperationContext();

            // The scheduled job engine is not started when the instance is read-only or the engine
            // is disabled; either condition only logs a warning.
            if (global::QuasaRo.Core.Configuration.ApplicationSettings.Instance.IsReadOnly ||
                global::QuasaRo.Core.Configuration.ApplicationSettings.Instance.DisableJobEngine)
            {
                Log.Warn($"Scheduled jobs are disabled. DisableJobEngine:{(global::QuasaRo.Core.Configuration.ApplicationSettings.Instance.DisableJobEngine)}, ReadOnly: {(global::QuasaRo.Core.Configuration.ApplicationSettings.Instance.IsReadOnly)}");
            }
            else
            {
                StartScheduledJobEngine(app);
            }

            try
            {
                // Only an empty path is filled in. The default is ffprobe\ffprobe.exe in the
                // folder next to the application base, and the probe is downloaded there if
                // needed. Any failure is logged with the target path, and startup goes on.
                if (String.IsNullOrEmpty(ApplicationSettings.Instance.FfProbePath))
                {
                    // set default ffprobe-path
                    var ffprobeexe = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"..\ffprobe\ffprobe.exe");
                    Log.Debug("Configuration for FfProbePath is missing, configuring to " + ffprobeexe);
                    ApplicationSettings.Instance.FfProbePath = ffprobeexe;
                    FfProbeAnalyser.DownloadFfProbeIfNeeded();
                }
            }
            catch (Exception ex)
            {
                 Log.Error("Failed to setup ffprobe.exe. Please download and copy ffprobe.exe to '" + ApplicationSettings.Instance.FfProbePath + "'", ex);
            }

            // The upgrade check runs before search setup, and search setup stops early while a
            // schema update is still pending.
            StartDatabaseUpgradeIfNeeded();

            InitializeSearchEngine();

            // These dispatchers are registered with ProcessQueuedOperationsJob before the startup
            // trigger below, so the triggered run can hand queued operations to them. The
            // conversion regeneration dispatcher is registered after the trigger.
            InitConvertIndexFormatsQueueDispatcher();
            InitAreaOfInterestQueueDispatcher();
            InitAzureImageAnalyzerQueueDispatcher();

            //Trigger processing check at startup
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob(nameof(ProcessQueuedOperationsJob));

            // Copies the configuration section into the database storage settings; the method
            // below lists the cases in which it does nothing.
            MoveVidispineConfigurationFromWebConfigToDb(Vidispine.Common.Configuration.VidispineConfigurationSection.Instance);

            InitStorages();

            InitApplyConversionRegenerationDispatcher();

            MediaRenderer.RegisterRenderer(new PlyrHtml5VideoRenderer());

            ApplicationStartupCompleted = DateTime.UtcNow;
        }

        private static void InitStorages()
        {
            // Only logs each active media storage with its implementing type, then asks the
            // converter engine cache to reload.
            foreach (var storage in IVObjectFactory.GetInstance<IApplicationInstanceCache>().ActiveMediaStorages)
            {
                Log.Debug($"Storage: {storage.Id}, {storage.Instance.GetType().FullName}");
            }
            MediaServicesConverterEngineCache.Instance.TriggerReload();
        }

        private static void InitApplyConversionRegenerationDispatcher()
        {
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new ApplyConversionRegenerationDispatcher());
        }

        private static void InitAreaOfInterestQueueDispatcher()
        {
            // Nothing is registered or queued when the CognitiveServices connection string is
            // missing or blank.
            string connectionString = ConnectionStringUtil.GetConnectionString("CognitiveServices");
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new AreaOfInterestQueueDispatcher());
            // A stored run version below 2 triggers a one-time backfill. For example, a new
            // database reading 0 enqueues every area of interest and stores 2, so later starts
            // skip this step.
            int version = _dbApplicationSettingsHelper.AreaOfInterestJobRunAtVersion;
            if (version < 2)
            {
                AreaOfInterestQueueDispatcher.EnqueueAllAreaOfInterest();
                _dbApplicationSettingsHelper.AreaOfInterestJobRunAtVersion = 2;
            }
        }

        private static void InitAzureImageAnalyzerQueueDispatcher()
        {
            string[] requiredConnectionStrings =
            {
                "CognitiveServices",
            };

            // The dispatcher is registered only when the count of configured connection string
            // names found in the required list equals the list's length. With the single required
            // name, this means CognitiveServices must be configured.
            if (ConnectionStringUtil.GetConnectionStringNames().Count(c => requiredConnectionStrings.Contains(c)) == requiredConnectionStrings.Length)
            {
                ProcessQueuedOperationsJob.RegisterQueueDispatcher(new AzureImageAnalyzerQueueDispatcher());
            }
        }

        private static void InitConvertIndexFormatsQueueDispatcher()
        {
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new ConvertIndexedFormatsQueueDispatcher());
            // The flag makes the full conversion enqueue a one-time step. Once it is true, later
            // starts only register the dispatcher.
            if (!_dbApplicationSettingsHelper.ConvertIndexFormatJobAdded)
            {
                ConvertIndexedFormatsQueueDispatcher.EnqueueAllAssetConversion();
                _dbApplicationSettingsHelper.ConvertIndexFormatJobAdded = true;
            }
        }

        internal static void MoveVidispineConfigurationFromWebConfigToDb(Vidispine.Common.Configuration.VidispineConfigurationSection config)
        {
            // Returns without change when there is no section, no storage types, or no storage
            // type whose Type matches the given class string.
            if (config == null)
                return;

            var mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            var vidispineStorageTypes = mediaContentRepository.GetAllStorageTypes();
            if (vidispineStorageTypes == null)
                return;

            // When several storage types match, only the one with the lowest MediaStorageTypeId is
            // considered.
            var vidispineConfigs = vidispineStorageTypes.Where(m => m.Type == "QuasaRo.Core.Vidispine.Storage.VidispineMediaStorage,QuasaRo.Core.Vidispine").OrderBy(m => m.MediaStorageTypeId).ToList();
            if (vidispineConfigs.Count == 0)
                return;

            // Settings already in the database are never overwritten. The section is converted to
            // JSON and written only when the stored settings are empty.
            if (String.IsNullOrEmpty(vidispineConfigs[0].Settings))
            {
                var vidispineConfig = config.ToVidispineConfig();
                var settings = vidispineConfig.ToJson();

                mediaContentRepository.UpdateMediaStorageSettings(vidispineConfigs[0].MediaStorageTypeId, settings);
            }
        }

        private static bool MarkFormatsForIndexing()
        {
            // Returns the service's result, which InitializeSearchEngine uses to decide whether an
            // existing index needs new indexing.
            return IVObjectFactory.GetInstance<IMediaFormatService>().EnsureFormatsAreMarkedForIndexing();

        }

        private static void InitializeSearchEngine()
        {
            // The dispatcher is registered even when the search setup below returns early.
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new SearchIndexQueueDispatcher());
            // Passes false, whereas the upgrade step passes true. While an update is needed,
            // nothing else in this method runs.
            if (DatabaseSchemeUpdater.IsUpdateNeeded(false)) return;
            var searchEngine = IVObjectFactory.GetInstance<global::QuasaRo.Core.Common.Search.IAssetSearchEngine>();

            // creates the indexed system formats (original, thumbnails) of a new database also without a search engine
            bool markedForIndexing = MarkFormatsForIndexing();
            // An absent or disabled search engine ends setup here, but only after the formats were
            // marked.
            if (searchEngine?.Enabled != true)
            {
                return;
            }

            var searchIndexStatus = _dbApplicationSettingsHelper.SearchIndexStatus;
            // The non-short-circuit | ensures that all three index entries get updated. The status
            // is then saved once if any of them changed.
            if (searchEngine.UpdateIndexInfoConfig(searchIndexStatus.PreviousIndex) |
                searchEngine.UpdateIndexInfoConfig(searchIndexStatus.ActiveIndex) |
                searchEngine.UpdateIndexInfoConfig(searchIndexStatus.NextIndex))
            {
                _dbApplicationSettingsHelper.SearchIndexStatus = searchIndexStatus;
            }

            SearchIndexInfo configuration;
            // A missing active index, or one older than the engine's schema version, makes the
            // next index the target. For example, active version 3 with schema version 4 builds a
            // new index. If SetNextIndex finds no index to create, setup stops.
            if (searchIndexStatus.ActiveIndex == null || searchIndexStatus.ActiveIndex.Version <
                searchEngine.GetSchemaVersion())
            {
                if (!SearchIndexStatusUtil.SetNextIndex(searchIndexStatus, searchEngine, false))
                {
                    //no valid index to create
                    return;
                }

                configuration = searchIndexStatus.NextIndex;
                _dbApplicationSettingsHelper.SearchIndexStatus = searchIndexStatus;
            }
            else
            {
                if (searchIndexStatus.ActiveIndex == null)
                {
                    return;
                }

                configuration = searchIndexStatus.ActiveIndex;

                // An existing active index is left alone unless new formats were marked for
                // indexing.
                if (searchEngine.IndexExists(configuration) && !markedForIndexing)
                {
                    /* exists in search engine and no new formats was marked for indexing */
                    return;
                }
            }

            // The target index is created if absent, and then one queued operation asks for all
            // assets to be indexed into it.
            searchEngine.EnsureIndexExists(configuration);
            IVObjectFactory.GetInstance<IQueuedOperationRepository>().Create(QueuedOperations.AllAssets, new IndexAssetArgument(configuration));
        }

        private static void StartDatabaseUpgradeIfNeeded()
        {
            // start database upgrade job if needed.
            if (DatabaseSchemeUpdater.IsUpdateNeeded(true))
            {
                UpgradeDatabaseBatchJob.TriggerDatabaseUpdate();
            }
        }

        private static void StartScheduledJobEngine(IAppBuilder app)
        {
            var jobHelper = IVObjectFactory.GetInstance<IScheduledJobHelper>();
            jobHelper.Start(app);


            var batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
            // Only completed runs count. Until one completed UpdateMediaItemStateBatchJob exists,
            // each start stores a new job with default configuration and triggers
            // BatchJobExecutingJob to run it.
            if (!batchJobRepository.GetJobs<UpdateMediaItemStateBatchJob>(status:BatchJobStatus.Completed).Any())
            {
                /* Executing job to be sure state is updated correctly. This will be removed at release that is to much ahead. */
                Log.Warn("UpdateMediaItemStateBatchJob was not executed successfully. Executing it now.");

                var job = new UpdateMediaItemStateBatchJob();
                job.Configuration = new UpdateMediaItemStateBatchJob.UpdateMediaItemStateBatchJobConfiguration();
                var newdata = job.SerializeToNewDbBatchJob();
                batchJobRepository.Create(newdata);
                IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob(nameof(BatchJobExecutingJob));
            }
        }

        public static void Stop()
        {
            // Counterpart of Start; shuts down the scheduled job engine.
            IVObjectFactory.GetInstance<IScheduledJobEngine>().ShutDown();
        }
    }
}
