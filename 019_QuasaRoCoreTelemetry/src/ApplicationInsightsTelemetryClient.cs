/*
 * Adapts this library's telemetry types to the Application Insights SDK. Each Track method copies
 * the name or exception, timestamp, properties and metrics of an item into the matching SDK
 * DataContracts object and hands it to a wrapped TelemetryClient. The parameterless constructor
 * builds that client from TelemetryConfiguration.Active, so whatever that configuration holds,
 * such as its telemetry initializers, applies to what is sent.
 */
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace QuasaRo.Core.Telemetry
{
	public class ApplicationInsightsTelemetryClient : ITelemetryClient
	{
		private readonly TelemetryClient _client;

		[System.CLSCompliant(false)]
		public ApplicationInsightsTelemetryClient(TelemetryClient client)
		{
			_client = client;
		}

		/// <summary>
		/// Track uses this constructor when no client has been assigned, which makes the active
		/// global configuration the default target.
		/// </summary>
		public ApplicationInsightsTelemetryClient()
			: this(CreateTelemetryClientFromConfig())
		{
		}

		public void TrackException(IExceptionTelemetry telemetry)
		{
			var exceptionTelemetry = new Microsoft.ApplicationInsights.DataContracts.ExceptionTelemetry(telemetry.Exception)
			{
				Timestamp = telemetry.Timestamp
			};

			// The SDK object's dictionaries are read-only properties, so entries are copied one by
			// one. The source keys are unique and the target starts empty, so Add cannot collide.
			foreach(var key in telemetry.Metrics.Keys)
				exceptionTelemetry.Metrics.Add(key, telemetry.Metrics[key]);

			foreach (var key in telemetry.Properties.Keys)
				exceptionTelemetry.Properties.Add(key, telemetry.Properties[key]);

			_client.TrackException(exceptionTelemetry);
		}

		public void Track(IEventTelemetry eventTelemetry)
		{
			var namedEvent = new Microsoft.ApplicationInsights.DataContracts.EventTelemetry(eventTelemetry.Name)
			{
				Timestamp = eventTelemetry.Timestamp
			};

			foreach (var key in eventTelemetry.Metrics.Keys)
				namedEvent.Metrics.Add(key, eventTelemetry.Metrics[key]);

			foreach (var key in eventTelemetry.Properties.Keys)
				namedEvent.Properties.Add(key, eventTelemetry.Properties[key]);

			_client.Track(namedEvent);
		}

		public void TrackDependency(IDependencyTelemetry dependencyTelemetry)
		{
			var telemetry = new Microsoft.ApplicationInsights.DataContracts.DependencyTelemetry
			{
				Duration = dependencyTelemetry.Duration,
				Type = dependencyTelemetry.Type,
				Name = dependencyTelemetry.Name,
				Timestamp = dependencyTelemetry.Timestamp,
				Success = dependencyTelemetry.Success,
				Data = dependencyTelemetry.Data,
				ResultCode = dependencyTelemetry.ResultCode,
				Target = dependencyTelemetry.Target,
				Sequence = dependencyTelemetry.Sequence
			};

			// Null or empty Properties and Metrics are skipped, so a dependency record built
			// without them is still sent.
			if (dependencyTelemetry.Properties != null && dependencyTelemetry.Properties.Any())
			{
				foreach (var kvp in dependencyTelemetry.Properties)
				{
					telemetry.Properties.Add(kvp.Key, kvp.Value);
				}
			}

			if (dependencyTelemetry.Metrics != null && dependencyTelemetry.Metrics.Any())
			{
				foreach (var kvp in dependencyTelemetry.Metrics)
				{
					telemetry.Metrics.Add(kvp.Key, kvp.Value);
				}
			}

			_client.TrackDependency(telemetry);
		}

		private static TelemetryClient CreateTelemetryClientFromConfig()
		{
			return new TelemetryClient(TelemetryConfiguration.Active);
		}
	}
}
