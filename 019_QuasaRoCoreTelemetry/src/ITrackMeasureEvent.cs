/*
 * Measurement scope: it collects properties and metrics until Dispose, reports elapsed
 * milliseconds since start, and records named split timings.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Telemetry
{
	public interface ITrackMeasureEvent: IDisposable
	{
		IDictionary<string, string> Properties { get; }

		IDictionary<string, double> Metrics { get; }

		long Elapsed { get; }

		long AddElapsedMetric(string metricName);
	}
}
