/*
 * Periodically reports this instance to a licensing server. It remembers when it last tried and
 * last succeeded, in database application settings under the key "LicenseActivator".
 * ActivateIfNeededAsync asks those settings whether a call is due, records the attempt and posts
 * the instance info from ILicenseManager. It then saves the settings whatever the outcome.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.License;
using Newtonsoft.Json;
using RestSharp;
using StructureMap;

namespace QuasaRo.Core.Service;
public class LicenseActivator : ILicenseActivator
{
	private class LicenseActivatorSettings
	{
		private readonly TimeSpan _activationSpan = TimeSpan.FromDays(30.0);

		private readonly TimeSpan _activationAttemptSpan = TimeSpan.FromDays(1.0);

		/// <summary>
		/// Json.NET needs these attributes to serialize the private properties; the short names are
		/// the stored keys.
		/// </summary>
		[JsonProperty("sa")]
		private DateTime LastSuccessfulActivation { get; set; }

		[JsonProperty("a")]
		private DateTime LastActivationAttempt { get; set; }

		[JsonIgnore]
		public bool ShouldActivateNow
		{
			get
			{
				// A call is due 30 days after the last success, or 1 day after a later,
				// unsuccessful attempt. Example: success on day 0 and a failed attempt on day 30
				// put the next call after day 31. Fresh settings hold DateTime.MinValue for both,
				// so the first check is due at once.
				DateTime dateTime = LastSuccessfulActivation + _activationSpan;
				if (LastActivationAttempt > LastSuccessfulActivation)
				{
					dateTime = LastActivationAttempt + _activationAttemptSpan;
				}
				return DateTime.UtcNow > dateTime;
			}
		}

		public void StartAttempt()
		{
			LastActivationAttempt = DateTime.UtcNow;
		}

		public void AttemptSuccessful()
		{
			LastSuccessfulActivation = DateTime.UtcNow;
		}
	}

	private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseActivator));

	private readonly LicenseActivatorSettings _settings;

	private const string QuasaRoManagementApiUrl = "https://licensing.example/api";

	private const string ManagementApiUrlKey = "iv:licenseActivatorApiUrl";

	/// <summary>
	/// The licensing server's address: the appSetting iv:licenseActivatorApiUrl, by default
	/// QuasaRoManagementApiUrl.
	/// </summary>
	public static string ManagementApiUrl { get; set; } = ConfigurationManager.AppSettings[ManagementApiUrlKey] ?? QuasaRoManagementApiUrl;

	private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

	/// <summary>
	/// Resolved from IVObjectFactory on first use and then kept.
	/// </summary>
	private IDbApplicationSettingsHelper DbApplicationSettingsHelper => _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());

	private void SaveSettings()
	{
		try
		{
			// Failures are logged and swallowed so saving never breaks the activation path.
			DbApplicationSettingsHelper.SetObject("LicenseActivator", _settings);
		}
		catch (Exception ex)
		{
			Log.Error("SaveSettings failed", ex);
		}
	}

	public LicenseActivator()
	{
		try
		{
			_settings = DbApplicationSettingsHelper.GetObject<LicenseActivatorSettings>("LicenseActivator");
		}
		catch (Exception ex)
		{
			Log.Error("Load Settings failed", ex);
			// Unlike a save failure, a load failure is rethrown, so the activator cannot be built.
			throw;
		}
		if (_settings == null)
		{
			_settings = new LicenseActivatorSettings();
		}
	}

	public async Task ActivateIfNeededAsync()
	{
		if (!_settings.ShouldActivateNow)
		{
			return;
		}
		try
		{
			// Recorded before the call, so even a throwing call counts as an attempt and delays
			// the retry by a day.
			_settings.StartAttempt();
			if (await ActivateAsync() == 1)
			{
				_settings.AttemptSuccessful();
				Log.Debug("Activate successful");
			}
			else
			{
				Log.Debug("Activate failed");
			}
		}
		catch (Exception e)
		{
			Log.Debug("Activate failed", e);
		}
		finally
		{
			SaveSettings();
		}
	}

	private async Task<int> ActivateAsync()
	{
		QuasaRoInstanceInfo instanceInfo = IVObjectFactory.GetInstance<ILicenseManager>().GetInstanceInfo(getAllInfo: false);
		RestClient client = new RestClient(ManagementApiUrl);
		RestRequest obj = new RestRequest("instancecall/call");
		obj.AddJsonBody(instanceInfo);
		RestResponse<int> response = await client.ExecutePostAsync<int>(obj);
		// Only HTTP 200 yields the response body; any other status maps to 0, and
		// ActivateIfNeededAsync treats only 1 as success.
		return response.StatusCode switch
		{
			HttpStatusCode.OK => response.Data, 
			_ => 0, 
		};
	}
}
