/*
 * Collects telemetry in a list instead of sending it. Events and exceptions are stored exactly as
 * given.
 */
using System.Collections.Generic;
using System;

namespace QuasaRo.Core.Telemetry
{
	public class MemoryTelemetryClient : ITelemetryClient
	{
		public IList<ITelemetry> Events { get; private set; }

		public MemoryTelemetryClient()
		{
			Events = new List<ITelemetry>();
		}

		public void TrackException(IExceptionTelemetry telemetry)
		{
			Events.Add(telemetry);
		}

		public void Track(IEventTelemetry eventTelemetry)
		{
			Events.Add(eventTelemetry);
		}

		public void TrackDependency(IDependencyTelemetry dependencyTelemetry)
		{
			// Dependencies are stored as plain events, and only name, timestamp, duration and
			// success carry over. A 1.5 s call becomes metric "elapsed" = 1500, a true Success
			// becomes property "Success" = "true", and a null Success adds no property.
			var e = new EventTelemetry(dependencyTelemetry.Name)
			{
				Timestamp = dependencyTelemetry.Timestamp,
				Metrics = { { "elapsed", dependencyTelemetry.Duration.TotalMilliseconds } }
			};

			if (dependencyTelemetry.Success.HasValue)
				e.Properties.Add("Success", dependencyTelemetry.Success.Value.ToString().ToLower());

			Events.Add(e);
		}

		public void TrackDependency(string dependencyTypeName, string name, DateTime startTime,
			TimeSpan stopwatchElapsed,bool success)
		{
		}
	}
}
