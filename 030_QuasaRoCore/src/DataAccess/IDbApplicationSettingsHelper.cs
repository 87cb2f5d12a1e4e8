using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Configuration;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Persisted application-wide settings, plus a generic key/value store for objects of reference
    /// type.
    /// </summary>
    public interface IDbApplicationSettingsHelper
    {
        bool SetupCompleted { get; set; }

        int DatabaseSchemaVersion { get; set; }

        /// <summary>
        /// Get-only here, and nullable, so null is a third state beside true and false.
        /// </summary>
        bool? ForceCleanUpJob { get; }

        bool VaultGalleryPageFeatureEnabled { get; set; }

        SearchIndexStatus SearchIndexStatus { get; set; }

        bool ConvertIndexFormatJobAdded { get; set; }

        int AreaOfInterestJobRunAtVersion { get; set; }

        bool VaultSynchronizationJobAdded { get; set; }

        /// <summary>
        /// Gets or sets a value that determines whether a new user is allowed to register themselves to the system.
        /// The anonymous user must have at least the "Log-in users" role on the _xQuasaRoCore vault (or vault actions <see cref="VaultPermissionConstants.WebAccess"/> and <see cref="VaultPermissionConstants.UserAccessRolesRead"/>). 
        /// </summary>
        bool EnableRegisterUser { get; set; }

        /// <summary>
        /// Gets or sets client key for recaptcha settings that are done in the Settings page (Admin->Settings) 
        /// </summary>
        string RecaptchaClientString { get; set; }

        /// <summary>
        /// Gets or sets secret key for recaptcha settings that are done in the Settings page (Admin->Settings)
        /// </summary>
        string RecaptchaSecretString { get; set; }

        int ImageAnalyzerMinConfidence { get; set; }

        string ImageAnalyzerLanguage { get; set; }

        string SecurityManagerFactoryConfiguration { get; set; }

        InstanceSettings InstanceSettings { get; set; }

        ConsentAgreementSettings ConsentAgreementSettings { get; set; }

        /// <summary>
        /// The class constraint lets a missing key come back as null rather than a default struct.
        /// </summary>
        T GetObject<T>(string key) where T : class;

        void SetObject<T>(string key, T value) where T : class;

        /// <summary>
        /// Async counterpart of SetObject with the same key and type rules.
        /// </summary>
        Task SetObjectAsync<T>(string key, T value) where T : class;

        /// <summary>
        /// Clears the stored settings; callers that cached values read before this may hold stale
        /// data.
        /// </summary>
        void Clear();

        Task<T> GetObjectAsync<T>(string key) where T : class;
    }
}
