/*
 * Lets setup choose the default object cache provider and, for Redis, its connection string, and
 * writes the choices to web.config. When the quasaro.common section is absent, CreateModel reads a
 * new empty section so the page still shows defaults and the built-in provider names. PerformStep
 * rebuilds the provider list, updates the default provider and adds a provider entry if none
 * exists. For Redis it tests the connection before storing the connection string. web.config is
 * saved only when something changed; a failed Redis check is reported through ModelState and ends
 * the step without saving.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Configuration;
using QuasaRo.Core.Platform;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class ConfigureObjectCacheStep : SetupStep
    {
        public const string RedisObjectCacheProviderType = "QuasaRo.Core.Platform.RedisObjectCache, QuasaRo.Core.Platform";
        private const string RedisObjectCacheKey = "RedisObjectCache";
        private const string RedisConnectionStringName = "RedisCache";

        /// <summary>
        /// Built-in caches keyed by display name. The value is the assembly-qualified type written
        /// into a new provider entry when the chosen name has none in web.config.
        /// </summary>
        private static readonly Dictionary<string, string> AvailableObjectCaches = new Dictionary<string, string>()
        {
            { "HttpRuntimeObjectCache", "QuasaRo.Common.Data.Caching.HttpRuntimeObjectCache, QuasaRo.Common" },
            { RedisObjectCacheKey, RedisObjectCacheProviderType },
        };

        public override Models.SetupModel CreateModel()
        {
            var model = base.CreateModel();
            var config = new WebConfigUtil();
            // Reading from a fresh section lets the ObjectCache defaults be shown without null
            // checks; nothing is written from it here.
            var commonConfigurationSection = config.QuasaRoCommon ?? new CommonConfigurationSection();


            model.DefaultObjectCacheProvider = commonConfigurationSection.ObjectCache.DefaultProvider;
            model.AvailableObjectCacheProviders = GetAvailableObjectCacheProviders(commonConfigurationSection);

            // The Redis connection string is loaded by name whichever provider is currently the
            // default.
            model.ConnectionString = ConnectionStringUtil.GetConnectionString(RedisConnectionStringName);

            return model;
        }
        /// <summary>
        /// Built-in names come first, then configured names not already listed, in config order.
        /// Configured "HttpRuntimeObjectCache" and "Custom" give [HttpRuntimeObjectCache,
        /// RedisObjectCache, Custom].
        /// </summary>
        private static List<string> GetAvailableObjectCacheProviders(CommonConfigurationSection commonConfigurationSection)
        {
            var availableObjectCacheProviders = AvailableObjectCaches.Keys.ToList();

            if (commonConfigurationSection.ObjectCache.Providers != null)
            {
                foreach (ProviderSettings provider in commonConfigurationSection.ObjectCache.Providers)
                {
                    if (!availableObjectCacheProviders.Contains(provider.Name))
                    {
                        availableObjectCacheProviders.Add(provider.Name);
                    }
                }
            }
            return availableObjectCacheProviders;
        }

        public override bool IsNeeded()
        {
            return true;
        }

        public override void PerformStep(Controller controller, Models.SetupModel model)
        {
            var config = new WebConfigUtil();

            var hasChanges = false;
            var selectedCacheProviderName = model.DefaultObjectCacheProvider;

            var commonConfigurationSection = config.QuasaRoCommon ?? new CommonConfigurationSection();
            // Refilled so the model carries its provider list again, for example when the Redis
            // check below returns with a ModelState error.
            model.AvailableObjectCacheProviders = GetAvailableObjectCacheProviders(commonConfigurationSection);

            // With no section present, the comparison is against the fresh section's default, so
            // choosing that same name skips the missing-section exception.
            if (commonConfigurationSection.ObjectCache.DefaultProvider != selectedCacheProviderName)
            {
                // The default can only be written into an existing quasaro.common section; the
                // inner exception carries the markup to add.
                if (config.QuasaRoCommon == null)
                {
                    var ex = new ConfigurationErrorsException("Make sure that the the following configuration exists in the web.config file and try again.\r\n<configuration>\r\n    <configSections>\r\n        <section name=\"quasaro.common\" type=\"QuasaRo.Common.Configuration.CommonConfigurationSection, QuasaRo.Common\" />\r\n    </configSections>\r\n    <quasaro.common />\r\n</configuration>\r\n");
                    throw new ConfigurationErrorsException("Missing configuration section 'quasaro.common' in web.config.", ex);
                }
                config.QuasaRoCommon.ObjectCache.DefaultProvider = selectedCacheProviderName;
                hasChanges = true;
            }
            var selectedCacheSettings = config.GetObjectCacheProvider(selectedCacheProviderName);
            // A provider entry is added only when the section exists. The selected name must then
            // be a key of AvailableObjectCaches, or the dictionary lookup throws
            // KeyNotFoundException.
            if (selectedCacheSettings == null && config.QuasaRoCommon != null)
            {
                selectedCacheSettings = new ProviderSettings(selectedCacheProviderName, AvailableObjectCaches[selectedCacheProviderName]);
                config.QuasaRoCommon.ObjectCache.Providers.Add(selectedCacheSettings);
                hasChanges = true;
            }

            // A blank string and a failed test connection are handled alike: both end up as a
            // ConnectionString model error.
            if (selectedCacheProviderName == RedisObjectCacheKey)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(model.ConnectionString))
                    {
                        throw new ArgumentException("You need to specify a connection string");
                    }
                    new RedisObjectCache().TestConnection(model.ConnectionString);
                }
                catch (Exception ex)
                {
                    controller.ModelState.AddModelError("ConnectionString", "Cannot connect to Redis cache: " + ex.Message);
                    // Returning here skips Save, so the default-provider and provider-entry
                    // changes made above are not written.
                    return;
                }

                // hasChanges is set only when SaveConnectionString returns true.
                if (config.SaveConnectionString(RedisConnectionStringName, model.ConnectionString, null))
                {
                    hasChanges = true;
                }
            }

            if(hasChanges)
            {
                // Minimal mode writes only the modified settings rather than the whole section.
                config.Save(ConfigurationSaveMode.Minimal);
            }
        }
    }
}
