/*
 * Static entry point for license checks. It lazily uses an EPiServer runtime unless one is set
 * inside the assembly. It skips full validation for an hour after a success, and it logs any
 * failure and wraps it in a LicenseException.
 */
using System;
using QuasaRo.Common.Lib.Logging;

namespace QuasaRo.Core.License
{
  public static class LicenseUtil
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseUtil));

    private static ILicenseRuntime _licenseRuntime;

    public static ILicenseRuntime LicenseRuntime
    {
      get {

        if(_licenseRuntime == null)
        {
          _licenseRuntime = new EPiServerLicenseRuntime();
        }
        return _licenseRuntime;
      }
      internal set { _licenseRuntime = value; }
    }

    /// <summary>
    /// The first check falls due once this load-time instant passes. A failure leaves it unchanged,
    /// so the next call checks again.
    /// </summary>
    static DateTime _nextCheck = DateTime.Now;
    public static void ValidateLicense()
    {
      if (DateTime.Now <= _nextCheck)
      {
        return;
      }
      try
      {
        LicenseRuntime.ValidateLicense();

        if(Log.IsDebugEnabled)
        {
          Log.Debug("QuasaRo License is valid.");
        }
        _nextCheck = DateTime.Now.AddHours(1);
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
        throw new QuasaRo.Common.License.LicenseException(ex.Message, ex);
      }
    }

    public static void ValidateNoOfPublishingSites(int noOfSites)
    {
      try
      {
        ValidateLicense();
        LicenseRuntime.ValidateNoOfPublishingSites(noOfSites);
      }
      catch (QuasaRo.Common.License.LicenseException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
        throw new QuasaRo.Common.License.LicenseException(ex.Message, ex);
      }
    }
  }
}
