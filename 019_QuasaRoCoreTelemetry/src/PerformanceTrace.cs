/*
 * Aggregates timings per key in memory. Measure returns a disposable that runs a stopwatch and, on
 * Dispose, appends the elapsed time to that key's list. ToMarkdownString renders the call count,
 * average and total for each key as an HTML table under a Markdown heading. Nothing here sends
 * telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace QuasaRo.Core.Telemetry
{
	public class PerformanceTrace
	{
		public class MeasureEvent : IDisposable
		{
			private readonly PerformanceTrace _performanceTrace;
			private readonly string _key;
			private readonly Stopwatch _stopwatch;
			public MeasureEvent(PerformanceTrace performanceTrace, string key)
			{
				if (performanceTrace == null) throw new ArgumentNullException("performanceTrace");
				_performanceTrace = performanceTrace;
				_key = key;
				_stopwatch = new Stopwatch();
				_stopwatch.Start();
			}

			public void Dispose()
			{
				_stopwatch.Stop();
				_performanceTrace.AddMeasuredEvent(_key, _stopwatch.Elapsed);
			}
		}

		public IDisposable Measure(string key)
		{
			return new MeasureEvent(this, key);
		}

		private readonly IDictionary<string, IList<TimeSpan>> _measuredEvents = new Dictionary<string, IList<TimeSpan>>();

		/// <summary>
		/// Creates the list on a key's first measurement. A null key only fails here, when the
		/// measure is disposed, not when Measure is called.
		/// </summary>
		private void AddMeasuredEvent(string key, TimeSpan elapsed)
		{

			IList<TimeSpan> list;
			if (!_measuredEvents.ContainsKey(key))
			{
				list = new List<TimeSpan>();
				_measuredEvents.Add(key, list);
			}
			else
			{
				list = _measuredEvents[key];
			}
			list.Add(elapsed);
		}

		public string ToMarkdownString()
		{
			var sb = new StringBuilder();
			sb.AppendLine("##Performance trace");
			sb.AppendLine("");
			sb.AppendLine("<table class=\"table table-condensed table-striped\">");
			sb.AppendLine("<tr><th>Key</th><th>Calls</th><th>Avg time/call</th><th>Total time</th></tr>");
			// Rows are ordered by key. For example, calls of 10, 20 and 35 ms give a total of 65
			// ms, shown as 00:00:00.0650000, and an average of 65/3 truncated to 21 ms.
			foreach (var key in _measuredEvents.Keys.OrderBy(s => s))
			{
				var measures = _measuredEvents[key];
				var count = measures.Count;
				if (count >= 1)
				{
					var totalMs= measures.Sum(t => t.TotalMilliseconds);
					var ts = new TimeSpan(0, 0, 0, 0, (int)totalMs);
					sb.AppendLine($"<tr><td>{key}</td><td>{count}</td><td>{new TimeSpan(0,0,0,0,(int)(totalMs/(count))) }</td><td>{ts}</td></tr>");
				}
			}
			sb.AppendLine("</table>");
			return sb.ToString();
		}
	}
}
