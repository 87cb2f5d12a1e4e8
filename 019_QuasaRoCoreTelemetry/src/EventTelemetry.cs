/*
 * Named custom event, with the timestamp, properties and metrics inherited from Telemetry.
 */
namespace QuasaRo.Core.Telemetry
{
	public class EventTelemetry : Telemetry, IEventTelemetry
	{
		public EventTelemetry(string eventName)
		{
			Name = eventName;
		}

		/// <inheritdoc />
		public string Name { get; set; }
	}
}
