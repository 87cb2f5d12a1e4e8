/*
 * Builds the scheduled job list and hands it to the scheduled job engine. Start makes sure the
 * jobs table exists and starts the engine on the OWIN app, and only then calls SetJobs, which
 * reads the stored jobs. SetJobs adds the two consent jobs when digital consent is active and
 * their settings allow them. Otherwise it removes those job types from the engine instead.
 */
using QuasaRo.Common;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Service.Jobs
{
    public class ScheduledJobHelper: IScheduledJobHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ScheduledJobHelper));
        private readonly IScheduledJobEngine _scheduledJobEngine;
        private readonly IApplicationInstanceCache _appSettings;

        /// <summary>
        /// Both dependencies are resolved from the container once, when the helper is built.
        /// </summary>
        public ScheduledJobHelper()
        {
	        _scheduledJobEngine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
            _appSettings = IVObjectFactory.GetInstance<IApplicationInstanceCache>();

        }

		public void SetJobs()
        {
	        // Stored jobs are converted first. The consent jobs are appended to this in-memory
	        // list only and are not written back to the repository here.
	        var jobs = new List<ScheduledJob>(
		        IVObjectFactory.GetInstance<IScheduledJobRepository>()
			        .GetAll()
			        .Select(x => x.ToScheduledJob())
		        );

	        Log.Debug($"Found {jobs.Count} scheduled jobs in db.");

			var consentEmailReportJob = GetConsentEmailReportJob();
	        if (consentEmailReportJob != null)
	        {
		        jobs.Add(consentEmailReportJob);
			} 
	        else
	        {
		        _scheduledJobEngine.RemoveJob(typeof(ConsentReportJob));
	        }

	        var consentUserEmailJob = GetConsentUserEmailJob();
	        if (consentUserEmailJob != null)
	        {
		        jobs.Add(consentUserEmailJob);
			}
	        else
	        {
		        _scheduledJobEngine.RemoveJob(typeof(ConsentUserEmailJob));
	        }

			_scheduledJobEngine.SetJobs(jobs);
		}

	    internal ScheduledJob GetConsentUserEmailJob()
	    {
		    if (!QuasaRoHostUtil.DigitalConsentActive)
		    {
			    return null;
		    }

		    if (_appSettings.ConsentAgreementSettings == null)
		    {
			    return null;
		    }

		    // Runs at minute 0 of every hour. It needs only that consent is active and that
		    // consent settings are present.
		    return new ScheduledJob
		    {
			    Name = "ConsentUserEmailJob",
			    Type = typeof(ConsentUserEmailJob).AssemblyUnqualifiedName(),
			    Cron = "0 * * * *"
		    };
	    }

	    internal ScheduledJob GetConsentEmailReportJob()
	    {
		    if (!QuasaRoHostUtil.DigitalConsentActive)
		    {
			    return null;
		    }

		    var settings = _appSettings.ConsentAgreementSettings;
		    if (settings == null)
		    {
			    return null;
		    }

		    if (string.IsNullOrWhiteSpace(settings.ReportRecipientEmail))
		    {
			    return null;
		    }

		    // A null cron, which comes from an interval of zero or less, also leaves the report
		    // job out.
		    var cron = CalculateConsentEmailReportJobCron(settings.ReportIntervalDays);
		    if (cron == null)
		    {
			    return null;
		    }

		    return new ScheduledJob
		    {
			    Name = "ConsentReportJob",
			    Type = typeof(ConsentReportJob).AssemblyUnqualifiedName(),
			    Cron = cron
		    };
	    }

	    /// <summary>
	    /// Maps the interval to a coarse schedule, not an exact one. An interval of 1 gives daily,
	    /// 2 to 13 gives weekly on Monday (7 and 10 both give weekly), and 14 or more gives monthly
	    /// on day 1 (30 gives monthly).
	    /// </summary>
	    private string CalculateConsentEmailReportJobCron(int days)
	    {
		    // Unsupported or disabled
		    if (days <= 0)
		    {
			    return null;
		    }

		    // every day at 8 am
		    if (days == 1)
		    {
			    return "0 8 * * *";
			}

		    // every monday at 8 am
		    if (days < 14)
		    {
			    return "0 8 * * 1";
				}

		    // first day of month at 8 am
		    return "0 8 1 * *";
	    }

        public void Start(IAppBuilder app)
        {
			// The table must exist before SetJobs queries the scheduled job repository.
			DatabaseSchemeUpdater.EnsureScheduledJobsTable();

			Log.Debug("Starting scheduled job engine.");

            _scheduledJobEngine.StartUp(app);

            Log.Debug("startup completed. Creating jobs");

            SetJobs();
        }


    }
}
