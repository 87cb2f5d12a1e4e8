/*
 * Read-only view of a telemetry item carrying the exception to report.
 */
using System;

namespace QuasaRo.Core.Telemetry
{
	public interface IExceptionTelemetry : ITelemetry
	{
		Exception Exception { get; }
	}
}
