/*
 * Carries an exception, plus the shared timestamp, properties and metrics, to a telemetry client.
 */
using System;

namespace QuasaRo.Core.Telemetry
{
	public class ExceptionTelemetry : Telemetry, IExceptionTelemetry
	{
		public ExceptionTelemetry(Exception exception)
		{
			Exception = exception;
		}

		/// <inheritdoc />
		public Exception Exception { get; set; }
	}
}
