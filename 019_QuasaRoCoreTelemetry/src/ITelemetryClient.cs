/*
 * Destination for telemetry that Track sends through, such as the Application Insights or
 * in-memory client.
 */
namespace QuasaRo.Core.Telemetry
{
	public interface ITelemetryClient
	{
		void TrackException(IExceptionTelemetry telemetry);

		void Track(IEventTelemetry eventTelemetry);

		void TrackDependency(IDependencyTelemetry dependencyTelemetry);
	}
}
