/*
 * Static entry point for telemetry: events, exceptions and dependency records go to a replaceable
 * ITelemetryClient, but only while Application Insights is enabled in configuration. Measure
 * scopes opened here are tracked per thread through TrackMeasureEvent.CurrentMeasureEvent, so
 * AddProperty, AddMetric and AddElapsedMetric reach the scope opened last on the calling thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Core.Telemetry
{
	public static class Track
	{
		#region Init

		private static ITelemetryClient _client;
		public static ITelemetryClient TelemetryClient
		{
			// The client is created lazily on first use from the active Application Insights
			// configuration, unless one, such as MemoryTelemetryClient, was assigned first.
			get { return _client ?? (_client = new ApplicationInsightsTelemetryClient()); }
			set { _client = value; }
		}

		/// <summary>
		/// Returns true if Application Insights tracking is enabled
		/// </summary>
		public static bool Enabled => !QuasaRoCommonConfigUtil.Options.ApplicationInsightsDisabled;

		#endregion

		#region Elapsed

		/// <summary>
		/// When measuring current elapsed time
		/// </summary>
		public static long? Elapsed => TrackMeasureEvent.CurrentMeasureEvent?.Elapsed;

		#endregion

		#region Event

		/// <summary>
		/// Track simple event
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="properties"></param>
		/// <param name="metrics"></param>
		public static void Event(string eventName, IDictionary<string, string> properties = null,
			IDictionary<string, double> metrics = null)
		{
			if (!Enabled)
				return;

			var evt = new EventTelemetry(eventName);
			if (metrics != null && metrics.Any())
			{
				foreach (var kvp in metrics)
					evt.Metrics.Add(kvp);
			}
			if (properties != null && properties.Any())
			{
				foreach (var kvp in properties)
					evt.Properties.Add(kvp);
			}
			Event(evt);
		}

		public static void Event(EventTelemetry eventTelemetry)
		{
			if (!Enabled)
				return;

			// Overwrites any timestamp the caller set, so events carry the send time in UTC.
			eventTelemetry.Timestamp = DateTime.UtcNow;
			TelemetryClient.Track(eventTelemetry);
		}

		#endregion

		#region Dependency

		public static void Dependency(DependencyTelemetry dependency)
		{
			if (!Enabled)
				return;

			TelemetryClient.TrackDependency(dependency);
		}

		#endregion

		#region Measure

		/// <summary>
		/// Measures elapsed time in between StartMeasureEvent - Dispose calls, including all AddMetric calls in between
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="properties"></param>
		/// <param name="metrics"></param>
		/// <returns></returns>
		public static ITrackMeasureEvent StartMeasureEvent(string eventName = null, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
		{
			// When no name is given, falls back to the calling type and method name as resolved by
			// ReflectionUtil.
			if (string.IsNullOrEmpty(eventName))
				eventName =  ReflectionUtil.GetCallerTypeMethodFullName(typeof (Track));

			var current = TrackMeasureEvent.CurrentMeasureEvent;
			// If a scope is already open on this thread, the new one becomes its child and reports
			// through it. Otherwise it is a top-level scope that sends an event on Dispose.
			if (current != null)
			{
				return new ChildTrackMeasureEvent(current, eventName, properties, metrics);
			}
			
			return new TrackMeasureEvent(eventName, properties, metrics);
		}

		#endregion

		#region Dependency tracking

		/// <summary>
		/// Returns null when profiling is off; a using statement accepts null, so callers can wrap
		/// code unconditionally.
		/// </summary>
		public static ITrackDependency ProfileDependency(string name, string type)
		{
			if (QuasaRoCommonConfigUtil.Options.ApplicationInsightsEnableProfiling)
			{
				return TrackDependency(name, type);
			}
			return null;
		}

		public static ITrackDependency TrackDependency(string name, string type)
		{
			return new TrackDependency(name, type);
		}

		public static ITrackDependency TrackDependency(string className, string methodName, string type)
		{
			// Joins the names with a slash: "Repo" and "Load" give "Repo/Load".
			return new TrackDependency(className + "/" + methodName, type);
		}

		#endregion

		#region Exception

		public static void Exception(string message, Exception exception)
		{
			if (!Enabled)
				return;

			var et = new ExceptionTelemetry(exception)
			{
				Timestamp = DateTime.Now,
			};
			if (!string.IsNullOrWhiteSpace(message))
				et.Properties["Message"] = message;

			TelemetryClient.TrackException(et);
		}

		#endregion

		public static string AddProperty(string key, string value)
		{
			var properties = TrackMeasureEvent.CurrentMeasureEvent?.Properties;
			if (properties == null) return null;
			// Duplicate keys get a counter suffix: with "Step" and "Step(1)" present, the value is
			// stored as "Step(2)". Returns the key actually used, or null when no scope is open.
			var n = 1;
			var actual = key;
			while (properties.ContainsKey(key))
			{
				key = $"{actual}({n++})";
			}
			properties.Add(key, value);
			return key;
		}

		public static void AddElapsedMetric(string metricName)
		{
			TrackMeasureEvent.CurrentMeasureEvent?.AddElapsedMetric(metricName);
		}

		public static void AddMetric(string key, double value)
		{
			var metrics = TrackMeasureEvent.CurrentMeasureEvent?.Metrics;
			if (metrics == null) return;
			// Same suffix rule as AddProperty, but the chosen key is not returned; without an open
			// scope, the value is dropped.
			var n = 1;
			var actual = key;
			while (metrics.ContainsKey(key))
			{
				key = $"{actual}({n++})";
			}
			metrics.Add(key, value);
		}
	}
}
