/*
 * Top-level measurement scope. It becomes the thread's current measure and collects properties,
 * metrics and numbered split timings. On Dispose it clears the current measure and sends
 * everything as one event, named after the scope, through Track.Event. Child scopes opened
 * meanwhile fold their data into this one when they are disposed. The current measure is
 * thread-static, so each thread nests separately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Telemetry
{
	public class TrackMeasureEvent : ITrackMeasureEvent
	{
		private static readonly Common.Logging.ILog Log = Common.Logging.LogManager.GetLogger(typeof(TrackMeasureEvent));
		private readonly string _eventName;
		private readonly Stopwatch _stopwatch;
		/// <summary>
		/// Stopwatch milliseconds at the previous split; starting at 0 makes the first split
		/// measure from the start.
		/// </summary>
		private long _lastMetricPoint;
		private readonly List<Tuple<string, double>> _timedEvents = new List<Tuple<string, double>>();
		private readonly IDictionary<string, string> _properties;
		private readonly IDictionary<string, double> _metrics;

		public IDictionary<string, string> Properties => _properties;

		public IDictionary<string, double> Metrics => _metrics;

		public long Elapsed => _stopwatch.ElapsedMilliseconds;

		//used to track nested child events
		[field: ThreadStatic]
		public static ITrackMeasureEvent CurrentMeasureEvent { get; internal set; }

		public TrackMeasureEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			_eventName = eventName ?? throw new ArgumentNullException(nameof(eventName));
			// Caller dictionaries are used as given, not copied, so they also receive Start, Stop
			// and the metrics.
			_properties = properties ?? new Dictionary<string, string>();
			_metrics = metrics ?? new Dictionary<string, double>();
			_stopwatch = Stopwatch.StartNew();
			CurrentMeasureEvent = this;
			Properties["Start"] = DateTime.UtcNow.ToString("HH:mm:ss.ffff");
		}

		public void Dispose()
		{
			_stopwatch.Stop();
			Properties["Stop"] = DateTime.UtcNow.ToString("HH:mm:ss.ffff");
			CurrentMeasureEvent = null;
			Metrics["Elapsed"] = _stopwatch.ElapsedMilliseconds;

			if (_timedEvents.Count > 0)
			{
				// Split names get a zero-padded index as wide as the split count. With 12 splits,
				// log10(12)+1 = 2.08 floors to 2, so names run from "01.Load" to "12.Save".
				var padding = new string('0', (int) Math.Floor(Math.Log10(_timedEvents.Count) + 1));
				for (var i = 0; i < _timedEvents.Count; i++)
				{
					var metricEvent = _timedEvents[i];
					var metricName = $"{(i + 1).ToString(padding)}.{metricEvent.Item1}";
					Metrics[metricName] = metricEvent.Item2;
				}
			}

			//track to telemetry client
			try
			{
				Track.Event(_eventName, _properties, _metrics);
			}
			catch (Exception ex)
			{
				Log.Error("Failed to track event", ex);
			}
		}
		
		public long AddElapsedMetric(string metricName)
		{
			var elapsed = _stopwatch.ElapsedMilliseconds;
			// Returns the time since the previous split: splits at 120 ms and 450 ms record 120
			// and 330.
			var metric = elapsed - _lastMetricPoint;
			_lastMetricPoint = elapsed;
			_timedEvents.Add(new Tuple<string, double>(metricName, metric));
			return metric;
		}
	}
}
