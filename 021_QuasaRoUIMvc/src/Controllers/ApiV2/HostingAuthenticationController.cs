/*
 * Exposes admin endpoints for one hosting instance. They report process and version details, list
 * time zones, read, store or remove the instance settings and the security manager factory
 * configuration, restart the application, and inspect or run the identity migration. Stored values
 * go through DbApplicationSettingsHelper, and configuration and scheduling services come from
 * IVObjectFactory. Reads return camel-cased JSON and writes answer 204 No Content. The factory
 * configuration is held as a JSON string: it is written with ToJson and read back with Parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// Authorization and anti-forgery checks come from the attributes on HostingControllerBase.
    /// </summary>
    public class HostingAuthenticationController : HostingControllerBase
    {
        [HttpGet]
        [QuasaRoApiServiceRoute("hosting/instance", "info")]
        public HttpResponseMessage GetInstanceInfo()
        {
            InstanceInfo info = new InstanceInfo()
                              {
                                  ProcessStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                                  Version = GetType().Assembly.GetName().Version.ToString(4),
                                  ApplicationStarted = QuasaRo.UI.Mvc.Application.Started,
                                  ApplicationStartupCompleted = QuasaRo.UI.Mvc.Application.ApplicationStartupCompleted
                              };
            return Request.CreateJsonCamelCaseResponse<InstanceInfo>(info);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute("hosting/instance", "settings/timezones")]
        public HttpResponseMessage GetInstanceSettingTimeZones()
        {
            // Each pair holds the zone's serialized form, which TimeZoneInfo.FromSerializedString
            // can turn back into the zone, and its display name for showing to a user.
            List<KeyValuePair<string, string>> timeZones = TimeZoneInfo.GetSystemTimeZones().Select(t => new KeyValuePair<string, string>(t.ToSerializedString(), t.DisplayName)).ToList();
            return Request.CreateJsonCamelCaseResponse<List<KeyValuePair<string, string>>>(timeZones);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute("hosting/instance", "settings")]
        public HttpResponseMessage GetInstanceSettings()
        {
            InstanceSettings settings = DbApplicationSettingsHelper.InstanceSettings;
            return Request.CreateJsonCamelCaseResponse<InstanceSettings>(settings);
        }

        [HttpPost]
        [QuasaRoApiServiceRoute("hosting/instance", "settings")]
        public HttpResponseMessage SetInstanceSettings(InstanceSettings settings)
        {
            Request.ValidateBodyParameterNotNull(settings);
            // Throws ArgumentNullException if settings is still null after the request-level check
            // has run.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            DbApplicationSettingsHelper.InstanceSettings = settings;
            // Runs after the settings are saved, so the jobs are set with the new values already
            // in place.
            IVObjectFactory.GetInstance<IScheduledJobHelper>().SetJobs();
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute("hosting/instance", "settings")]
        public HttpResponseMessage DeleteInstanceSettings()
        {
            // Assigning null clears the stored settings, and unlike SetInstanceSettings this does
            // not call SetJobs.
            DbApplicationSettingsHelper.InstanceSettings = null;
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpPut]
        [QuasaRoApiServiceRoute("hosting/instance", "restart")]
        public HttpResponseMessage RestartInstance()
        {
            // The settings helper is cleared first. HttpRuntime.UnloadAppDomain then shuts down
            // the application domain, and ASP.NET starts it again on the next request.
            DbApplicationSettingsHelper.Clear();
            HttpRuntime.UnloadAppDomain();
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute("hosting/authentication", "securityfactoryconfiguration")]
        public HttpResponseMessage GetFactoryConfiguration()
        {
            // Parses the JSON string saved by SetFactoryConfiguration back into an object, then
            // serializes it again in camel case.
            SecurityManagerFactoryConfiguration factoryConfiguration = SecurityManagerFactoryConfiguration.Parse(DbApplicationSettingsHelper.SecurityManagerFactoryConfiguration);
            return Request.CreateJsonCamelCaseResponse<SecurityManagerFactoryConfiguration>(factoryConfiguration);
        }

        [HttpPost]
        [QuasaRoApiServiceRoute("hosting/authentication", "securityfactoryconfiguration")]
        public HttpResponseMessage SetFactoryConfiguration(SecurityManagerFactoryConfiguration factoryConfiguration)
        {
            Request.ValidateBodyParameterNotNull(factoryConfiguration);
            if (factoryConfiguration == null) throw new ArgumentNullException(nameof(factoryConfiguration));

            // Serialized because the setting is kept as a string, and GetFactoryConfiguration
            // reverses this with Parse.
            string configurationJson = factoryConfiguration.ToJson();
            DbApplicationSettingsHelper.SecurityManagerFactoryConfiguration = configurationJson;

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute("hosting/authentication", "securityfactoryconfiguration")]
        public HttpResponseMessage DeleteFactoryConfiguration()
        {
            // Null removes the stored factory configuration string.
            DbApplicationSettingsHelper.SecurityManagerFactoryConfiguration = null;
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute("hosting/authentication", "migration")]
        public async Task<HttpResponseMessage> GetAuthenticationMigrationInformationAsync()
        {
            // Each migration call builds its own IdentityMigrationUtil from the configured
            // connection string, so the controller keeps no migration state between requests.
            string connectionString = IVObjectFactory.GetInstance<IConfiguration>().ConnectionString;

            AuthenticationMigrationInformation migrationInfo = await new IdentityMigrationUtil(connectionString).GetMigrationInfoAsync();
            return Request.CreateJsonCamelCaseResponse<AuthenticationMigrationInformation>(migrationInfo);
        }

        [HttpPost]
        [QuasaRoApiServiceRoute("hosting/authentication", "migration")]
        public async Task<HttpResponseMessage> StartAuthenticationMigrationInformationAsync()
        {
            string connectionString = IVObjectFactory.GetInstance<IConfiguration>().ConnectionString;
            
            // The whole run is awaited, so 204 is sent only after it finishes, and an exception
            // ends the request instead.
            await new IdentityMigrationUtil(connectionString).RunMigrationAsync();
            
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }
    }

    /// <summary>
    /// Payload of GetInstanceInfo, serialized with camel-case property names.
    /// </summary>
    public class InstanceInfo
    {
        public DateTime ProcessStarted { get; set; }
        public string Version { get; set; }
        public DateTime ApplicationStarted { get; set; }
        public DateTime? ApplicationStartupCompleted { get; set; }
    }
}
