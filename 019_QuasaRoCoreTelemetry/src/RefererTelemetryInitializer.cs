/*
 * Adds the current HTTP request's referrer URL as a "Referer" property on Application Insights
 * request telemetry; all other telemetry types pass through untouched.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System.Web;

namespace QuasaRo.Core.Telemetry
{
	public class RefererTelemetryInitializer : ITelemetryInitializer
	{
		private const string HeaderNameDefault = "Referer";

		/// <inheritdoc />
		[System.CLSCompliant(false)]
		public void Initialize(Microsoft.ApplicationInsights.Channel.ITelemetry telemetry)
		{
			var requestTelemetry = telemetry as RequestTelemetry;
			if (requestTelemetry == null)
			{
				return;
			}

			// This is null when there is no HttpContext or the request has no usable referrer; the
			// property is then still added, with a null value.
			var referrer = HttpContext.Current?.Request.UrlReferrer?.ToString();

			requestTelemetry.Properties.Add(HeaderNameDefault, referrer);
		}
	}
}
