/*
 * Persisted scheduled job with an optional interval and cron expression. ToScheduledJob copies all
 * six fields.
 */
using System;
using QuasaRo.Common;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbScheduledJob
{
	public int ScheduledJobId { get; set; }

	public string Type { get; set; }

	public string Name { get; set; }

	public int? Interval { get; set; }

	public DateTime? LastRun { get; set; }

	public string Cron { get; set; }

	public DbScheduledJob()
	{
	}

	/// <summary>
	/// Cron and LastRun are left null by this constructor.
	/// </summary>
	public DbScheduledJob(string name, string type, int? interval = null)
	{
		Name = name;
		Type = type;
		Interval = interval;
	}

	public ScheduledJob ToScheduledJob()
	{
		ScheduledJob scheduledJob = new ScheduledJob();
		scheduledJob.ScheduledJobId = ScheduledJobId;
		scheduledJob.Name = Name;
		scheduledJob.Interval = Interval;
		scheduledJob.LastRun = LastRun;
		scheduledJob.Type = Type;
		scheduledJob.Cron = Cron;
		return scheduledJob;
	}
}
