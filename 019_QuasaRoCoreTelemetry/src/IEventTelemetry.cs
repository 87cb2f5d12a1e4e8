/*
 * Read-only view of a custom event, identified only by its name.
 */
namespace QuasaRo.Core.Telemetry
{
	public interface IEventTelemetry : ITelemetry
	{
		string Name { get; }
	}
}
