/*
 * Registers a virtual path so the QuasaRo TinyMCE plugin files are served from the add-on's
 * install folder, and makes sure the QuasaRo toolbar buttons are installed once start-up has
 * finished.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Web.Hosting;
using EPiServer.Framework;
using EPiServer.Framework.Configuration;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using EPiServer.Web.Hosting;
using QuasaRo.EPiServer.Plugins.QuasaRo;

namespace QuasaRo.EPiServer
{
    /// <summary>
    /// The dependency makes Episerver's own web initialization run before this module.
    /// </summary>
    [ModuleDependency(typeof (global::EPiServer.Web.InitializationModule))]
    [InitializableModule]
    public class QuasaRoAddOnModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            string virtualPathBase = "[appDataPath]\\Modules";
            // The "ProtectedAddons" provider is looked up by name, ignoring case. Its
            // physicalPath, when it exists, replaces the default base path.
            ProviderSettings protectedAddonSettings = EPiServerFrameworkSection.Instance.VirtualPathProviders.Cast<ProviderSettings>()
                .FirstOrDefault(vpp => string.Equals(vpp.Name, "ProtectedAddons", StringComparison.CurrentCultureIgnoreCase));

            if (protectedAddonSettings != null)
            {
                virtualPathBase = protectedAddonSettings.Parameters["physicalPath"];
            }
            // Maps the plugin's virtual path under ~/util/editor/tinymce to the tinymceplugin
            // folder under that base.
            var tinyMcePluginPath = new VirtualPathNonUnifiedProvider(
                "QuasaRo.AddOn.EPiCMS7.TinyMcePlugin",
                new NameValueCollection
                    {
                        {"virtualPath", "~/util/editor/tinymce/plugins/quasaro/"},
                        {"physicalPath", virtualPathBase + "\\QuasaRo.AddOn.EPiCMS7\\tinymceplugin"}
                    });

            HostingEnvironment.RegisterVirtualPathProvider(tinyMcePluginPath);
            // The installer reads and saves property settings, so it waits until all modules have
            // initialized. Its own catch logs any failure, so start-up carries on.
            context.InitComplete += (sender, args) =>
            {
                TinyMceEditorSettingsInstaller.InstallIvButtonsIfMissing();
            };
        }

        public void Uninitialize(InitializationEngine context)
        {

        }

        public void Preload(string[] parameters)
        {

        }
    }
}
