/*
 * Common shape of every telemetry item: a timestamp plus string properties and numeric metrics.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Telemetry
{
	public interface ITelemetry
	{
		DateTimeOffset Timestamp { get; }
		IDictionary<string, string> Properties { get; }
		IDictionary<string, double> Metrics { get; }
	}
}
