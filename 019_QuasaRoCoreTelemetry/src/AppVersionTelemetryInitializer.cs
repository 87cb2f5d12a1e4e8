/*
 * Stamps each Application Insights telemetry item with the version held in the static AppVersion,
 * which all instances share; items keep their existing version while AppVersion is null or
 * whitespace.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace QuasaRo.Core.Telemetry
{
	public class AppVersionTelemetryInitializer : ITelemetryInitializer
	{
		public static string AppVersion { get; set; }

		[System.CLSCompliant(false)]
		public void Initialize(Microsoft.ApplicationInsights.Channel.ITelemetry telemetry)
		{
			if (string.IsNullOrWhiteSpace(AppVersion))
				return;

			telemetry.Context.Component.Version = AppVersion;
		}
	}
}
