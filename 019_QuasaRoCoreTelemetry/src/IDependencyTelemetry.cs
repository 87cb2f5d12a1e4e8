/*
 * Read-only view of a timed call to an external dependency, in the form that ITelemetryClient
 * implementations consume.
 */
using System;

namespace QuasaRo.Core.Telemetry
{
	public interface IDependencyTelemetry: ITelemetry
	{
		TimeSpan Duration { get; }

		string Type { get; }

		string Name { get; }

		bool? Success { get; }

		string Data { get; }

		string ResultCode { get; }

		string Target { get; }

		string Sequence { get; }
	}
}
