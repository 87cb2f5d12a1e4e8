// Stand-in for EPiServer CMS (EPiServer.Web, EPiServer.UI, EPiServer.PlugIn, EPiServer.Data.Dynamic,
// EPiServer.Editor): the CMS web initialization, virtual path providers, property web controls, system pages and
// plug-in attributes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace EPiServer.Web
{
    /// <summary>The CMS's own web initialization, which add-on modules depend on.</summary>
    [InitializableModule]
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void Preload(string[] parameters)
        {
        }
    }

    public static class PropertyResolver
    {
        public const char DefaultScopeNameSeparator = '.';
    }
}

namespace EPiServer.Web.Hosting
{
    /// <summary>The virtual path providers the site registered, by name.</summary>
    public static class VirtualPathHandler
    {
        private static readonly Dictionary<string, VirtualPathProvider> Providers = new Dictionary<string, VirtualPathProvider>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<VirtualPathProvider, string> VirtualPaths = new Dictionary<VirtualPathProvider, string>();

        public static void Register(string name, string virtualPath, VirtualPathProvider provider)
        {
            Providers[name] = provider;
            VirtualPaths[provider] = virtualPath;
        }

        public static VirtualPathProvider GetProvider(string providerName)
        {
            VirtualPathProvider provider;
            return Providers.TryGetValue(providerName, out provider) ? provider : null;
        }

        public static string VirtualPathForProvider(VirtualPathProvider provider)
        {
            string path;
            return provider != null && VirtualPaths.TryGetValue(provider, out path) ? path : null;
        }
    }

    /// <summary>Serves the files of a physical folder under a virtual path ("virtualPath", "physicalPath").</summary>
    public class VirtualPathNonUnifiedProvider : VirtualPathProvider
    {
        public VirtualPathNonUnifiedProvider(string name, NameValueCollection configParameters)
        {
            ProviderName = name;
            VirtualPathRoot = VirtualPathUtility.AppendTrailingSlash(configParameters["virtualPath"]);
            PhysicalPath = configParameters["physicalPath"];
            VirtualPathHandler.Register(name, VirtualPathRoot, this);
        }

        public string ProviderName { get; private set; }
        public string VirtualPathRoot { get; private set; }
        public string PhysicalPath { get; private set; }

        /// <summary>The physical file of a virtual path below this provider's root, or null.</summary>
        public string MapPath(string virtualPath)
        {
            var appRelative = virtualPath.StartsWith("/") ? "~" + virtualPath : virtualPath;
            if (!appRelative.StartsWith(VirtualPathRoot, StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = appRelative.Substring(VirtualPathRoot.Length).Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(PhysicalPath.Replace('\\', Path.DirectorySeparatorChar), rest);
        }

        public override bool FileExists(string virtualPath)
        {
            var file = MapPath(virtualPath);
            return file != null ? File.Exists(file) : Previous != null && Previous.FileExists(virtualPath);
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            var file = MapPath(virtualPath);
            if (file == null)
                return Previous != null ? Previous.GetFile(virtualPath) : null;
            return File.Exists(file) ? new PhysicalVirtualFile(virtualPath, file) : null;
        }

        private class PhysicalVirtualFile : VirtualFile
        {
            private readonly string _file;

            public PhysicalVirtualFile(string virtualPath, string file) : base(virtualPath)
            {
                _file = file;
            }

            public override Stream Open()
            {
                return File.OpenRead(_file);
            }
        }
    }
}

namespace EPiServer.Web.PropertyControls
{
    /// <summary>Web control of one property: default (view) controls, or edit controls when rendered for editing.</summary>
    public abstract class PropertyDataControl : WebControl, IPropertyControl, INamingContainer
    {
        public PropertyData PropertyData { get; set; }
        public RenderType RenderType { get; set; }
        public WebControl AttributeSourceControl { get; set; }
        public string ValidationGroup { get; set; }
        public PageData CurrentPage { get; set; }

        public virtual TableRowLayout RowLayout
        {
            get { return TableRowLayout.Default; }
        }

        protected override void CreateChildControls()
        {
            if (RenderType == RenderType.Edit)
                CreateEditControls();
            else
                CreateDefaultControls();
        }

        public virtual void CreateDefaultControls()
        {
            Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(PropertyData == null ? "" : Convert.ToString(PropertyData.Value))));
        }

        public virtual void CreateEditControls()
        {
        }

        public virtual void ApplyEditChanges()
        {
        }

        public virtual void AddErrorValidator(string errorMessage)
        {
            Controls.Add(new EPiServer.Web.WebControls.StaticValidator(errorMessage));
        }

        /// <summary>Writes the edited value to the property.</summary>
        protected virtual void SetValue(object value)
        {
            PropertyData.Value = value;
        }
    }
}

namespace EPiServer.Web.WebControls
{
    /// <summary>A validator that is always invalid: shows a fixed error message.</summary>
    public class StaticValidator : BaseValidator
    {
        public StaticValidator(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        protected override bool EvaluateIsValid()
        {
            return false;
        }

        protected override bool ControlPropertiesValid()
        {
            return true;
        }
    }
}

namespace EPiServer.UI
{
    /// <summary>Base of the CMS's system (admin) pages.</summary>
    public class SystemPageBase : Page
    {
        protected virtual string Translate(string key)
        {
            return EPiServer.Framework.Localization.LocalizationService.Current.GetString(key);
        }
    }
}

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        None = 0,
        AdminConfigMenu = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public PlugInArea Area { get; set; }
        public string LanguagePath { get; set; }
        public string Url { get; set; }
        public string UrlFromModuleFolder { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyDefinitionTypePlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Data.Dynamic
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        /// <summary>True while a page is rendered in the CMS's on-page edit mode (set by the host per request).</summary>
        public static bool PageIsInEditMode
        {
            get
            {
                var context = HttpContext.Current;
                return context != null && Equals(context.Items["epieditmode"], true);
            }
        }
    }
}

namespace EPiServer.Editor.TinyMCE
{
    public class ToolbarRow
    {
        public ToolbarRow()
        {
            Buttons = new List<string>();
        }

        public IList<string> Buttons { get; private set; }
    }

    /// <summary>Settings of the rich-text editor: its toolbar rows.</summary>
    public class TinyMCESettings : EPiServer.Core.PropertySettings.PropertySettingsBase
    {
        public TinyMCESettings()
        {
            ToolbarRows = new List<ToolbarRow>();
        }

        public IList<ToolbarRow> ToolbarRows { get; private set; }

        public override EPiServer.Core.PropertySettings.IPropertySettings GetDefaultValues()
        {
            var settings = new TinyMCESettings();
            var row = new ToolbarRow();
            foreach (var button in new[] { "bold", "italic", "separator", "bullist", "numlist", "separator", "link", "unlink" })
                row.Buttons.Add(button);
            settings.ToolbarRows.Add(row);
            return settings;
        }

        public override EPiServer.Core.PropertySettings.IPropertySettings Copy()
        {
            var copy = new TinyMCESettings { Id = Id };
            foreach (var row in ToolbarRows)
            {
                var newRow = new ToolbarRow();
                foreach (var button in row.Buttons)
                    newRow.Buttons.Add(button);
                copy.ToolbarRows.Add(newRow);
            }
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TinyMCEPluginButtonAttribute : Attribute
    {
        public string PlugInName { get; set; }
        public string ButtonName { get; set; }
        public string GroupName { get; set; }
        public int ButtonSortIndex { get; set; }
        public string IconUrl { get; set; }
        public string LanguagePath { get; set; }
        public string EditorInitConfigurationOptions { get; set; }
        public Type DynamicConfigurationOptionsHandler { get; set; }
    }

    public interface IDynamicConfigurationOptions
    {
        IDictionary<string, object> GetConfigurationOptions();
    }
}
