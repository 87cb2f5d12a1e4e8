/*
 * Carries the application settings shown on the settings page, with Application Insights, the
 * Azure local cache and authentication options grouped in nested models.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Core.DataAccess;
using QuasaRo.UI.Mvc.Areas.Utility.Controllers;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
  public class SettingsViewModel
  {
    public int MaxNoOfConcurrentConversions { get; set; }

    public bool IsReadOnly { get; set; }

    public ApplicationInsightsViewModel ApplicationInsights { get; set; }

    public string CachePrefix { get; set; }

    public bool UseLeadtoolsConverterLock { get; set; }

    public bool SetupCompleted { get; set; }

    public int DatabaseSchemaVersion { get; set; }
    /// <summary>
    /// Read live from DatabaseSchemeUpdater on every access; it has no setter, so posted values
    /// cannot set it.
    /// </summary>
    public bool DatabaseIsUpdated => DatabaseSchemeUpdater.DatabaseIsUpdated;
    public bool SetupEnabledForNonAdmins { get; set; }

    public AzureLocalCacheModel AzureLocalCache { get; set; }

    public bool VaultGalleryPageFeatureEnabled { get; set; }

    public DateTime ProcessStarted { get; set; }
    public DateTime ApplicationStarted { get; set; }

    /// <summary>
    /// Validation rejects values below 1, and the display name gives the unit as seconds.
    /// </summary>
    [Range(1, int.MaxValue)]
    [DisplayName("TrashcanDeleteThreshold (seconds)")]
    public int TrashcanDeleteThreshold { get; set; }

    public bool ConvertIndexFormatJobAdded { get; set; }

    public int AreaOfInterestJobVersionQueued { get; set; }

    public string ServicePlatform { get; set; }

    public AuthenticationModel Authentication { get; set; }

    public bool DisableStoreMediaJob { get; set; }
  }
}
