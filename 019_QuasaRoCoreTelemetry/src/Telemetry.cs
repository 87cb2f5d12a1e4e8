/*
 * Base for the concrete telemetry items, giving each instance its own empty property and metric
 * dictionaries. Timestamp keeps its default value until a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Telemetry
{
	public class Telemetry : ITelemetry
	{
		public Telemetry()
		{
			Properties = new Dictionary<string, string>();
			Metrics = new Dictionary<string, double>();
		}

		/// <inheritdoc />
		public DateTimeOffset Timestamp { get; set; }

		/// <inheritdoc />
		public IDictionary<string, string> Properties { get; private set; }

		/// <inheritdoc />
		public IDictionary<string, double> Metrics { get; private set; }
	}
}
