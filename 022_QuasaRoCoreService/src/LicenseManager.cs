/*
 * Validates the installed license and builds the instance report sent for activation. The license
 * is the first non-null one returned by an ordered list of providers. ValidateLicense checks it at
 * most once an hour and starts a background activation on each check. ValidateNoOfPublishingSites
 * adds a site-count limit on top. Failures in both validators surface as LicenseException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.License;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.License;
using StructureMap;

namespace QuasaRo.Core.Service;
public class LicenseManager : ILicenseManager
{
	private readonly IList<ILicenseProvider> _licenseProviders;

	/// <summary>
	/// Starts at construction time, so the first ValidateLicense call always checks.
	/// </summary>
	private DateTime _nextCheck = DateTime.Now;

	private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseManager));

	public LicenseManager(params ILicenseProvider[] licenseProviders)
	{
		// Falls back to three built-in providers when none are given or every given one is null.
		if (licenseProviders == null || licenseProviders.Length == 0 || licenseProviders.All((ILicenseProvider l) => l == null))
		{
			_licenseProviders = new List<ILicenseProvider>
			{
				new ValnomexLicenseProvider(),
				new EpiserverLicenseProvider(),
				new ValnomexQuasaRo3LicenseProvider()
			};
		}
		else
		{
			_licenseProviders = new List<ILicenseProvider>(licenseProviders);
		}
	}

	public void ValidateLicense()
	{
		try
		{
			if (_nextCheck <= DateTime.Now)
			{
				ILicenseActivator licenseActivator = IVObjectFactory.TryGetInstance<ILicenseActivator>();
				if (licenseActivator != null)
				{
					// Fire-and-forget: validation neither waits for activation nor sees its
					// errors.
					Task.Run(() => licenseActivator.ActivateIfNeededAsync());
				}
				QuasaRoLicenseInfo currentLicense = GetCurrentLicense();
				if (currentLicense == null)
				{
					throw new LicenseException("No QuasaRo license exists");
				}
				if (currentLicense.IsValid)
				{
					Log.Debug("QuasaRo License is valid.");
				}
				else
				{
					throw new LicenseException(currentLicense.ValidationErrorMessage);
				}
				// Advanced only after a valid license, so after a failure the next call checks
				// again instead of waiting an hour.
				_nextCheck = DateTime.Now.AddHours(1.0);
			}
		}
		catch (LicenseException ex)
		{
			Log.Error("LicenseValidation failed", ex);
			throw;
		}
		catch (Exception ex2)
		{
			Log.Error(ex2.Message, ex2);
			// Other errors are wrapped so callers only need to catch LicenseException.
			throw new LicenseException(ex2.Message, ex2);
		}
	}

	public void ValidateNoOfPublishingSites(int noOfSites)
	{
		try
		{
			ValidateLicense();
			QuasaRoLicenseInfo currentLicense = GetCurrentLicense();
			// A negative limit means unlimited. Example: a limit of 3 with 4 sites throws; a limit
			// of -1 never does.
			if (!(currentLicense.NoOfPublishingSites < 0) && noOfSites > currentLicense.NoOfPublishingSites)
			{
				throw new LicenseException("License only permits publishing to " + currentLicense.NoOfPublishingSites + " sites.");
			}
		}
		catch (LicenseException ex)
		{
			Log.Error(ex.Message, ex);
			throw;
		}
		catch (Exception ex2)
		{
			Log.Error(ex2.Message, ex2);
			throw new LicenseException(ex2.Message, ex2);
		}
	}

	public QuasaRoLicenseInfo GetCurrentLicense()
	{
		// Select is lazy, so providers after the first one returning a license are not queried;
		// the result is null if none has one.
		return _licenseProviders.Select((ILicenseProvider licenseProvider) => licenseProvider.GetLicense()).FirstOrDefault((QuasaRoLicenseInfo license) => license != null);
	}

	public QuasaRoInstanceInfo GetInstanceInfo(bool getAllInfo)
	{
		IPublishedMediaContentRepository repository = IVObjectFactory.GetInstance<IPublishedMediaContentRepository>();
		QuasaRoInstanceInfo quasaRoInstanceInfo = new QuasaRoInstanceInfo();
		// Each part is filled inside its own TryOrLog call, so one failing source does not stop
		// the others.
		quasaRoInstanceInfo.TryOrLog(delegate(QuasaRoInstanceInfo i)
		{
			i.PublishingSources = (from p in repository.GetPublishingSources()
				select p.Identifier).ToList();
		});
		quasaRoInstanceInfo.TryOrLog(delegate(QuasaRoInstanceInfo i)
		{
			i.Version = GetType().Assembly.GetName().Version.ToString();
		});
		quasaRoInstanceInfo.TryOrLog(delegate(QuasaRoInstanceInfo i)
		{
			i.LicenseInfo = GetCurrentLicense();
		});
		IEnumerable<IEnvironmentInfoProvider> allInstances = IVObjectFactory.Container.GetAllInstances<IEnvironmentInfoProvider>();
		quasaRoInstanceInfo.EnvironmentInfo = new Dictionary<string, IDictionary<string, object>>();
		foreach (IEnvironmentInfoProvider environmentInfoProvider in allInstances)
		{
			quasaRoInstanceInfo.TryOrLog(delegate(QuasaRoInstanceInfo i)
			{
				// Without getAllInfo, only providers flagged IncludeInActivation contribute.
				// Entries are keyed by provider Name, so a repeated Name makes Add throw inside
				// that provider's TryOrLog.
				if (getAllInfo || environmentInfoProvider.IncludeInActivation)
				{
					IDictionary<string, object> environmentInfo = environmentInfoProvider.GetEnvironmentInfo();
					i.EnvironmentInfo.Add(environmentInfoProvider.Name, environmentInfo);
				}
			});
		}
		return quasaRoInstanceInfo;
	}
}
