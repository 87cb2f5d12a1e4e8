/*
 * Carries telemetry settings to a view: whether tracking is disabled, developer mode, profiling,
 * which web and correlation modules are loaded, detailed database logging, and a connection
 * string.
 */
using System.Web.Routing;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class ApplicationInsightsViewModel
    {

        public bool Disabled { get; set; }
              
        public bool DeveloperMode { get; set; }

        public bool ProfilingEnabled { get; set; }

        public bool WebTrackingModuleLoaded { get; set; }
        
        public bool TelemetryCorrelationModuleLoaded { get; set; }

        public bool DatabaseDetailedLogging { get; set; }

        public string ConnectionString { get; set; }

    }
}
