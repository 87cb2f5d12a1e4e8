/*
 * Base for plugins whose JSON settings are registered under the concrete plugin type, named by
 * TPlugin; Init fetches that JSON and deserializes it into Configuration.
 */
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.GenericPlugin
{
    public abstract class GenericPluginBase<TPlugin, TConfiguration> : IGenericPlugin
        where TPlugin : GenericPluginBase<TPlugin, TConfiguration>
        where TConfiguration : class, new()
    {
        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        protected TConfiguration Configuration { get; set; }

        public virtual void Init(IServiceFactory serviceFactory)
        {
            var configJson = serviceFactory.GetService<ITypeRegistrationService>().GetConfiguration(typeof(TPlugin));
            // A null or empty string leaves Configuration untouched, so it stays null unless a
            // subclass set it.
            if (!string.IsNullOrEmpty(configJson))
                this.Configuration = JsonConvert.DeserializeObject<TConfiguration>(configJson);
        }
    }
}
