/*
 * Handle held while a dependency call is timed; values set on it before disposing go into the
 * record.
 */
using System;

namespace QuasaRo.Core.Telemetry
{
	public interface ITrackDependency : IDisposable
	{
		bool? Success { get; set; }

		string Data { get; set; }

		string ResultCode { get; set; }

		string Target { get; set; }

		string Type { get; set; }
	}
}
