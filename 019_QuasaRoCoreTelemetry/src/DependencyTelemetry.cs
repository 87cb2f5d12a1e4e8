/*
 * Mutable dependency record. TrackDependency fills it on Dispose, and a telemetry client converts
 * or stores it. Sequence is copied to Application Insights, but TrackDependency leaves it unset.
 */
using System;

namespace QuasaRo.Core.Telemetry
{
	public class DependencyTelemetry : Telemetry, IDependencyTelemetry
	{
		public DependencyTelemetry()
		{
		}

		/// <inheritdoc />
		public TimeSpan Duration { get; set; }

		/// <inheritdoc />
		public string Type { get; set; }

		/// <inheritdoc />
		public string Name { get; set; }

		/// <inheritdoc />
		public bool? Success { get; set; }

		/// <inheritdoc />
		public string Data { get; set; }

		/// <inheritdoc />
		public string ResultCode { get; set; }

		/// <inheritdoc />
		public string Target { get; set; }

		/// <inheritdoc />
		public string Sequence { get; set; }
	}
}
