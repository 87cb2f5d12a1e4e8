/*
 * Defines the view models that carry setup wizard state between the setup pages and the
 * controllers, and form models for media services, Lantavan Play and Vidispine. SetupModel tracks
 * the current, previous and passed steps, and holds the values the steps collect: database,
 * provider, administrator, authentication, storage and license data. Each service model copies its
 * fields from a configuration object in one constructor and builds a new configuration with
 * ToConfig or ToVidispineConfig. Its parameterless constructor serves model binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Core;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Core.License;
using QuasaRo.Core.Lantavan.Play;
using QuasaRo.UI.Mvc.Areas.Setup.Steps;
using QuasaRo.UI.Mvc.Areas.Utility.Controllers;
using QuasaRo.UI.Mvc.Extensions;
using QuasaRo.Vidispine.Common.Configuration;
using MediaStorageViewModel = QuasaRo.UI.Mvc.Areas.Setup.Steps.MediaStorageViewModel;

namespace QuasaRo.UI.Mvc.Areas.Setup.Models
{
    /// <summary>
    /// One object carries the whole wizard. Each step fills only the members it needs, so the
    /// others can stay null.
    /// </summary>
    public class SetupModel
    {
        public string CurrentStep { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it is null until a step assigns it.
        /// </summary>
        public List<string> PassedSteps { get; set; }

        [DisplayName("API key")]
        public string SdkUserPassword { get; set; }

        public string MembershipProvider { get; set; }
        public string RoleManagerProvider { get; set; }
        public List<string> AvailableMembershipProviders { get; set; }
        public List<string> AvailableRoleManagerProviders { get; set; }
        public bool InstallSqlProvidersInDb { get; set; }
        public IList<string> AvailableConnectionStrings { get; set; }
        public string SelectedConnectionString { get; set; }

        public string Username { get; set; }
        public string Password { get; set; }

        [Display(Name = "Repeat password")]
        public string RepeatPassword { get; set; }

        public string Email { get; set; }

        public List<RadioButtonItem> AvailableServerPlatforms { get; set; }
        public string DefaultServerPlatformService { get; set; }
        public string DatabaseConnectionString { get; set; }

        public BatchJobViewModel BatchJobViewModel { get; set; }

        public IList<QuasaRoInitializationException> InitializationErrors { get; set; }

        public bool SetupCompleted { get; set; }

        public string ConnectionString { get; set; }
        public string ProviderName { get; set; }
        public string Configure { get; set; }
        public string DiskStorageSavePath { get; set; }
        public string UploadFolder { get; set; }
        public string ZipArchiveFolder { get; set; }

        public List<MediaStorageViewModel> MediaStorages { get; set; }
        public string PrevStep { get; set; }

        public string DefaultObjectCacheProvider { get; set; }
        public List<string> AvailableObjectCacheProviders { get; set; }
        /// <summary>
        /// A list, so that one entry can be kept per media storage type; each entry is identified
        /// by its MediaStorageTypeId.
        /// </summary>
        public List<VidispineModel> Vidispine { get; set; }
        public IList<RadioButtonItem> AvailableAuthenticationMethods { get; set; }
        public string SelectedAuthenticationMethod { get; set; }
        /// <summary>
        /// Holds the Entra ID fields separately; MicrosoftEntraIdConnectionModel.ToString and Parse
        /// convert them to and from a connection string.
        /// </summary>
        public MicrosoftEntraIdConnectionModel MicrosoftEntraId { get; set; }
        public List<string> MicrosoftEntraIdAdministrators { get; set; }
        /// <summary>
        /// Converted in the same way through AdfsConnectionModel.ToString and Parse.
        /// </summary>
        public AdfsConnectionModel Adfs { get; set; }
        public string AdfsAdministratorIdentity { get; set; }
        public string AdfsAdministratorDisplayName { get; set; }
        public MembershipConnectionModel MembershipConnectionModel { get; set; }
        public QuasaRoLicenseInfo License { get; set; }
        public bool SkipEnabled { get; set; }
        public bool RestartEnabled { get; set; }
        public List<MediaServiceModel> MediaService { get; set; }
        public List<LantavanPlayServiceModel> LantavanPlayService { get; set; }

        /// <summary>
        /// Skip and restart are on by default, and stay on unless a step turns them off.
        /// </summary>
        public SetupModel()
        {
            SkipEnabled = true;
            RestartEnabled = true;
        }
    }

    /// <summary>
    /// Form model for the Lantavan Play service settings. The parameterless constructor is needed
    /// by MVC model binding.
    /// </summary>
    public class LantavanPlayServiceModel
    {
        public string ServiceUrl { get; set; }
        public string ClientSecret { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// Not copied from or to LantavanPlayConfiguration; it only identifies which storage type
        /// the form entry belongs to.
        /// </summary>
        public int MediaStorageTypeId { get; set; }
        public string StorageKey { get; set; }
        public string StorageAccountName { get; set; }

        /// <summary>
        /// Leaves every property at its default value: strings are null and MediaStorageTypeId is
        /// 0.
        /// </summary>
        public LantavanPlayServiceModel()
        {
            
        }

        /// <summary>
        /// Copies the five shared fields and leaves MediaStorageTypeId at 0. A null config throws
        /// NullReferenceException.
        /// </summary>
        public LantavanPlayServiceModel(LantavanPlayConfiguration config)
        {
            ServiceUrl = config.ServiceUrl;
            ClientSecret = config.ClientSecret;
            ClientId = config.ClientId;
            StorageKey = config.StorageKey;
            StorageAccountName = config.StorageAccountName;
        }

        /// <summary>
        /// Builds a new configuration on each call, so edits to the returned object do not change
        /// this model.
        /// </summary>
        public LantavanPlayConfiguration ToConfig()
        {
            return new LantavanPlayConfiguration
            {
                ServiceUrl = ServiceUrl,
                ClientSecret = ClientSecret,
                ClientId = ClientId,
                StorageKey = StorageKey,
                StorageAccountName = StorageAccountName
            };
        }
    }

    /// <summary>
    /// Form model for media service settings, mapped field by field to and from
    /// MediaServiceConfiguration.
    /// </summary>
    public class MediaServiceModel
    {
        public string StorageKey { get; set; }
        public string StorageAccountName { get; set; }
        public string ClientSecret { get; set; }
        public string ClientId { get; set; }
        public string MediaServiceId { get; set; }
        /// <summary>
        /// Like the Lantavan model, this type id is left out of the conversion to and from the
        /// configuration.
        /// </summary>
        public int MediaStorageTypeId { get; set; }
        public string AssetPrefix { get; set; }
        public string StreamingEndpointHostname { get; set; }

        public MediaServiceModel()
        {
            
        }

        /// <summary>
        /// Copies the seven configuration fields; a null config throws NullReferenceException.
        /// </summary>
        public MediaServiceModel(MediaServiceConfiguration config)
        {
            MediaServiceId = config.MediaServiceId;
            ClientId = config.ClientId;
            ClientSecret = config.ClientSecret;
            StorageAccountName = config.StorageAccountName;
            StorageKey = config.StorageKey;
            AssetPrefix = config.AssetPrefix;
            StreamingEndpointHostname = config.StreamingEndpointHostname;
        }

        /// <summary>
        /// Returns a new MediaServiceConfiguration with the same seven values; MediaStorageTypeId
        /// is not part of it.
        /// </summary>
        public MediaServiceConfiguration ToConfig()
        {
            return new MediaServiceConfiguration
            {
                MediaServiceId = this.MediaServiceId,
                ClientId = this.ClientId,
                ClientSecret = this.ClientSecret,
                StorageAccountName = this.StorageAccountName,
                StorageKey = this.StorageKey,
                AssetPrefix = this.AssetPrefix,
                StreamingEndpointHostname = this.StreamingEndpointHostname
            };
        }
    }

    /// <summary>
    /// Form model for one Vidispine connection. The Required attributes drive MVC data-annotation
    /// validation when the form is posted.
    /// </summary>
    public class VidispineModel
    {
        public VidispineModel()
        {
        }

        /// <summary>
        /// Copies a stored configuration and fills Locale, StorageId and ImportTag with defaults
        /// when they are null; e.g. a config with no locale shows "en-us". Empty strings are kept
        /// as they are, since ?? only replaces null.
        /// </summary>
        public VidispineModel(VidispineConfig vidispine)
        {
            Username = vidispine.Username;
            Password = vidispine.Password;
            BaseUrl = vidispine.BaseUrl;
            Locale = vidispine.Locale ?? "en-us";
            StorageId = vidispine.StorageId ?? "VX-1";
            ImportTag = vidispine.ImportTag ?? "quasaro_mp4, quasaro_webm";
            // These three fields are copied without defaults, so they can stay 0 or null.
            MaxContentLength = vidispine.MaxContentLength;
            PosterScriptTag = vidispine.PosterScriptTag;
            TranscoderResourceId = vidispine.TranscoderResourceId;
        }

        [Required]
        public int MediaStorageTypeId { get; set; }

        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string BaseUrl { get; set; }

        public string Locale { get; set; }

        [Required]
        public string StorageId { get; set; }

        [Required]
        public string ImportTag { get; set; }

        public int MaxContentLength { get; set; }

        public string PosterScriptTag { get; set; }

        public string TranscoderResourceId { get; set; }

        /// <summary>
        /// Copies the fields back one to one without reapplying the defaults, so a Locale cleared
        /// on the form stays empty in the result. MediaStorageTypeId is not part of the result.
        /// </summary>
        public VidispineConfig ToVidispineConfig()
        {
            return new VidispineConfig
            {
                Username = Username,
                Password = Password,
                BaseUrl = BaseUrl,
                Locale = Locale,
                StorageId = StorageId,
                ImportTag = ImportTag,
                MaxContentLength = MaxContentLength,
                PosterScriptTag = PosterScriptTag,
                TranscoderResourceId = TranscoderResourceId
            };
        }
    }
}
