/*
 * Shows and edits runtime settings held in process-wide singletons, and offers actions that
 * restart the app domain or kill the process. GET Index reads the editable values from
 * ApplicationSettings, CoreConfigurationSection, StoreMediaJob and the active telemetry
 * configuration. PopulateReadonlyModel then adds display-only diagnostics. POST Index either
 * resets the settings, when the request has a "reset" value, or writes the edited values back into
 * the same shared objects, which affects every request the process serves. The display-only fields
 * are not written back, so a failed POST fills them again before the view is redisplayed.
 */
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Telemetry;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.UI.Mvc.Extensions;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class SettingsController : UtilityController
    {
        public ActionResult Index()
        {
            var model = new SettingsViewModel
            {
                IsReadOnly = ApplicationSettings.Instance.IsReadOnly,
                DisableStoreMediaJob = StoreMediaJob.DisableJob,
                SetupEnabledForNonAdmins = ApplicationSettings.Instance.SetupEnabledForNonAdmins,
                UseLeadtoolsConverterLock = ApplicationSettings.Instance.UseLeadtoolsConversionLock,
                MaxNoOfConcurrentConversions = CoreConfigurationSection.Instance.MaxConversionConcurrency,
                VaultGalleryPageFeatureEnabled = DbApplicationSettingsHelper.VaultGalleryPageFeatureEnabled,
                TrashcanDeleteThreshold = (int)ApplicationSettings.Instance.TrashcanDeleteThreshold.TotalSeconds,
                ApplicationInsights = new ApplicationInsightsViewModel
                {
                    ConnectionString = TelemetryConfiguration.Active.ConnectionString,
                    DeveloperMode = TelemetryConfiguration.Active.TelemetryChannel.DeveloperMode.GetValueOrDefault(),
                    Disabled = TelemetryConfiguration.Active.DisableTelemetry,
                    DatabaseDetailedLogging = ApplicationSettings.Instance.DatabaseDetailedLogging
                },
                ServicePlatform = ServerPlatformService.Provider.GetType().AssemblyUnqualifiedName()
            };
            PopulateReadonlyModel(model);
            return View(model);
        }

        /// <summary>
        /// Writes into model.ApplicationInsights, so that object must already exist. GET creates it
        /// before this call, and on POST the model binder supplies it.
        /// </summary>
        private void PopulateReadonlyModel(SettingsViewModel model)
        {
            model.CachePrefix = ApplicationSettings.Instance.CachePrefix;
            model.ApplicationInsights.ProfilingEnabled = QuasaRoCommonConfigUtil.Options.ApplicationInsightsEnableProfiling;
            // Checks the module names registered on the running HttpApplication instance.
            model.ApplicationInsights.WebTrackingModuleLoaded = HttpContext.ApplicationInstance.Modules.ContainsModule("ApplicationInsightsWebTracking");
            model.ApplicationInsights.TelemetryCorrelationModuleLoaded = HttpContext.ApplicationInstance.Modules.ContainsModule("TelemetryCorrelationHttpModule");
            model.AzureLocalCache = new AzureLocalCacheModel
            {
                Enabled = LocalContentCache.Instance.Enabled,
                CacheFolder = LocalContentCache.Instance.CacheFolder == null ? null : LocalContentCache.Instance.CacheFolder.FullName,
                CacheSizeLimit = LocalContentCache.Instance.CacheSizeLimit,
                CacheUsed = LocalContentCache.Instance.UsedSize,
                FreeSpace = new FreeSpaceModel()
            };
            model.SetupCompleted = DbApplicationSettingsHelper.SetupCompleted;
            model.ConvertIndexFormatJobAdded = DbApplicationSettingsHelper.ConvertIndexFormatJobAdded;
            model.AreaOfInterestJobVersionQueued = DbApplicationSettingsHelper.AreaOfInterestJobRunAtVersion;
            model.DatabaseSchemaVersion = DbApplicationSettingsHelper.DatabaseSchemaVersion;
            model.ProcessStarted = System.Diagnostics.Process.GetCurrentProcess().StartTime;
            model.ApplicationStarted = Application.Started;
            // The totals come back through out parameters and are cast to ulong for the model.
            LocalContentCache.Instance.GetCacheFolderFreeSpace(out var total, out var free);
            model.AzureLocalCache.CacheFolderTotalSpace = (ulong)total;
            model.AzureLocalCache.CacheFolderFreeSpace = (ulong)free;
            var securityManagerConfigSection = SecurityManagerFactory.ConnectionStringSettings;
            string conStr = null;
            if (securityManagerConfigSection != null)
            {
                // Joins provider name and connection string as "provider;connection". The result
                // is passed through Truncate(50) below before display.
                conStr = securityManagerConfigSection.ProviderName + ";" + securityManagerConfigSection.ConnectionString;
            }

            model.Authentication = new AuthenticationModel
            {
                SecurityManagerType = SecurityManagerFactory.Instance.SecurityManager.GetType().Name,
                SecurityManagerConnectionString = conStr != null ? conStr.Truncate(50) : null,
                WebSecurityManagerFactoryConfiguration = ApplicationSettings.Instance.SecurityManagerFactoryConfiguration?.Truncate(50),
                DbSecurityManagerFactoryConfiguration = DbApplicationSettingsHelper.SecurityManagerFactoryConfiguration?.Truncate(50)
            };
            // Any exception raised while reading the membership provider is replaced by a
            // placeholder text, so the page still renders.
            try
            {
                model.Authentication.MembershipProviderType = System.Web.Security.Membership.Provider?.GetType().Name;
            }
            catch
            {
                model.Authentication.MembershipProviderType = "[Membership provider not enabled]";
            }
            // The role provider is handled the same way as the membership provider.
            try
            {
                model.Authentication.RoleProviderType = System.Web.Security.Roles.Provider?.GetType().Name;
            }
            catch
            {
                model.Authentication.RoleProviderType = "[Roles provider not enabled]";
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Index(SettingsViewModel model)
        {
            // Request["reset"] looks in the query string, form, cookies and server variables. This
            // check runs before validation, so a reset works even when the posted values are
            // invalid, and the posted values are then ignored.
            if (Request["reset"] != null)
            {
                ApplicationSettings.Instance.Reset();
                CoreConfigurationSection.Instance.Reset();
                StoreMediaJob.DisableJob = false;
                return RedirectToAction("index");
            }

            if (ModelState.IsValid)
            {
                // From here on, every assignment changes shared singleton state that all requests
                // see.
                StoreMediaJob.DisableJob = model.DisableStoreMediaJob;
                CoreConfigurationSection.Instance.MaxConversionConcurrency = model.MaxNoOfConcurrentConversions;
                ApplicationSettings.Instance.IsReadOnly = model.IsReadOnly;
                ApplicationSettings.Instance.CachePrefix = model.CachePrefix;
                TelemetryConfiguration.Active.DisableTelemetry = model.ApplicationInsights.Disabled;
                TelemetryConfiguration.Active.ConnectionString = model.ApplicationInsights.ConnectionString;
                TelemetryConfiguration.Active.TelemetryChannel.DeveloperMode = model.ApplicationInsights.DeveloperMode;
                ApplicationSettings.Instance.DatabaseDetailedLogging = model.ApplicationInsights.DatabaseDetailedLogging;
                ApplicationSettings.Instance.UseLeadtoolsConversionLock = model.UseLeadtoolsConverterLock;
                ApplicationSettings.Instance.SetupEnabledForNonAdmins = model.SetupEnabledForNonAdmins;
                DbApplicationSettingsHelper.VaultGalleryPageFeatureEnabled = model.VaultGalleryPageFeatureEnabled;
                // Converts the posted whole seconds back into a TimeSpan.
                ApplicationSettings.Instance.TrashcanDeleteThreshold = new TimeSpan(0, 0, model.TrashcanDeleteThreshold);
                // Cleared last, after all telemetry settings above have been written.
                Track.TelemetryClient = null;
                return RedirectToAction("index");
            }

            // The display-only fields were not posted, so they are filled again before the form is
            // redisplayed.
            PopulateReadonlyModel(model);
            return View(model);
        }

        public ActionResult Restart()
        {
            // Unloading the app domain ends the running application, and the next request starts
            // it again. The redirect is still returned.
            HttpRuntime.UnloadAppDomain();
            return RedirectToAction("Index");
        }

        public ActionResult KillProcess()
        {
            // Kill ends the whole worker process, so whether this redirect reaches the client
            // depends on the response being sent before the process exits.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return RedirectToAction("Index");
        }
    }
}
