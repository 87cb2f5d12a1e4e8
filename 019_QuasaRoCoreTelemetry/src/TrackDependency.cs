/*
 * Times one dependency call from construction to Dispose, then reports it through
 * Track.Dependency, carrying whatever Success, Data, ResultCode, Target and Type the caller set in
 * between.
 */
using System;
using System.Diagnostics;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Telemetry
{
	public class TrackDependency : ITrackDependency
	{
		private readonly string _name;
		private static readonly Common.Logging.ILog Log = Common.Logging.LogManager.GetLogger(typeof(TrackDependency));
		public bool? Success { get; set; }
		public string Data { get; set; }
		public string ResultCode { get; set; }
		public string Target { get; set; }
		public string Type { get; set; }

		private readonly Stopwatch _stopwatch;
		private readonly DateTimeOffset _timestamp;

		public TrackDependency(string name, string type)
		{
			_name = name;
			Type = type;
			// The start time becomes the record's timestamp, while the stopwatch supplies the
			// duration.
			_timestamp = DateTimeOffset.UtcNow;
			_stopwatch = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			_stopwatch.Stop();
			// Reporting failures are logged rather than thrown, so disposing in a using block does
			// not fail because of telemetry.
			try
			{
				var tel = new DependencyTelemetry
				{
					Name = _name ?? "",
					Duration = _stopwatch.Elapsed,
					Success = Success,
					Data = Data,
					ResultCode = ResultCode,
					Target = Target,
					Type = Type,
					Timestamp = _timestamp
				};
				Track.Dependency(tel);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}
	}
}
