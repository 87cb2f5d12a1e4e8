/*
 * Records a measurement nested inside another ITrackMeasureEvent. While alive, it is the thread's
 * current measure. On Dispose, it hands that role back to its parent and folds its own properties
 * and metrics into the parent under keys prefixed with its name, so it never sends anything
 * itself. Nested children compose prefixes: a grandchild's "Start" reaches the root as
 * "Outer\Inner\Start".
 */
using System;
using System.Collections.Generic;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Telemetry
{
	public class ChildTrackMeasureEvent : ITrackMeasureEvent
	{
		private readonly ITrackMeasureEvent _parent;
		private readonly string _prefix;
		private readonly IDictionary<string, string> _properties;
		private readonly IDictionary<string, double> _metrics;
		public static ILog Log = Common.Logging.LogManager.GetLogger(typeof(ChildTrackMeasureEvent));
		private readonly DateTime _start;
		/// <summary>
		/// Wall-clock milliseconds since construction, truncated, so 1234.9 ms reads as 1234.
		/// </summary>
		public long Elapsed => (long) (DateTime.UtcNow - _start).TotalMilliseconds;

		public IDictionary<string, string> Properties => _properties;

		public IDictionary<string, double> Metrics => _metrics;

		public ChildTrackMeasureEvent(ITrackMeasureEvent parent, string prefix,
			IDictionary<string, string> properties,
			IDictionary<string, double> metrics)
		{
			if (parent == null) throw new ArgumentNullException(nameof(parent));
			if (prefix == null) throw new ArgumentNullException(nameof(prefix));

			_parent = parent;
			_prefix = prefix;
			_properties = properties ?? new Dictionary<string, string>();
			_metrics = metrics ?? new Dictionary<string, double>();

			// Marking this child as current makes Track.AddMetric and AddProperty calls during its
			// lifetime land in its own dictionaries rather than the parent's.
			TrackMeasureEvent.CurrentMeasureEvent = this;
			_start = DateTime.UtcNow;
			Properties["Start"] = _start.ToString("HH:mm:ss.ffff");
		}

		public void Dispose()
		{
			Properties["Stop"] = DateTime.UtcNow.ToString("HH:mm:ss.ffff");

			TrackMeasureEvent.CurrentMeasureEvent = _parent;

			// A key already present in the parent makes Add throw; that entry is logged as a
			// warning and skipped, while the remaining entries are still copied.
			if (_properties.Count > 0)
			{
				foreach (var prop in _properties)
				{
					try
					{
						_parent.Properties.Add(GetName(prop.Key), prop.Value);
					}
					catch (Exception ex)
					{
						Log.Warn($"Failed to add property '{prop.Key}' with key '{GetName(prop.Key)}' and value '{prop.Value}'", ex);
					}
				}
			}

			if (_metrics.Count > 0)
			{
				foreach (var metric in _metrics)
				{
					try
					{
						_parent.Metrics.Add(GetName(metric.Key), metric.Value);
					}
					catch (Exception ex)
					{
						Log.Warn($"Failed to add metric '{metric.Key}' with key '{GetName(metric.Key)}' and value '{metric.Value}'", ex);
					}
				}
			}
		}

		private string GetName(string name)
		{
			// Builds the parent key: prefix "Load" and key "Start" give "Load\Start".
			return _prefix + "\\" + name;
		}

		public long AddElapsedMetric(string metricName)
		{
			// The child keeps no split list of its own, so the split is timed against the parent's
			// last split and numbered in the parent's sequence under the prefixed name.
			return _parent.AddElapsedMetric(GetName(metricName));
		}
	}
}
