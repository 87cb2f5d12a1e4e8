/*
 * Gathers facts about a running instance, with Date set to the UTC time of creation. Exceptions
 * thrown by actions run through TryOrLog are kept in Errors instead of propagating.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.License
{
	public class QuasaRoInstanceInfo
	{
		public DateTime Date = DateTime.UtcNow;

		public IList<String> PublishingSources { get; set; }

		public QuasaRoLicenseInfo LicenseInfo { get; set; }

		public string Version { get; set; }

		public IList<Exception> Errors { get; set; }
		public IDictionary<string, IDictionary<string, object>> EnvironmentInfo { get; set; }

		public void Log(Exception exception)
		{
			// Errors is created lazily, so it stays null until the first exception is logged.
			if (Errors == null)
			{
				Errors = new List<Exception>();
			}
			Errors.Add(exception); 
		}

		public void TryOrLog(Action<QuasaRoInstanceInfo> action)
		{
			try
			{
				action.Invoke(this);
			}
			catch (Exception e)
			{
				Log(e);
			}
		}
	}

}
