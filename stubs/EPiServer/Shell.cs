// Stand-in for EPiServer CMS (EPiServer.Shell): module paths, menu providers, editor descriptors, REST stores and
// view components of the CMS 7 edit UI.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Routing;

namespace EPiServer.Shell
{
    /// <summary>Paths of a shell module's files: ~/modules/{assembly name}/...</summary>
    public static class Paths
    {
        public static string ProtectedRootPath { get; set; } = "~/episerver/";

        public static string ToResource(Assembly moduleAssembly, string moduleRelativeResourcePath)
        {
            return ProtectedRootPath + moduleAssembly.GetName().Name + "/" + moduleRelativeResourcePath;
        }

        public static string ToClientResource(Assembly moduleAssembly, string moduleRelativeResourcePath)
        {
            return ToResource(moduleAssembly, moduleRelativeResourcePath);
        }
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute
    {
    }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public class MenuItem
    {
        public MenuItem(string text, string path)
        {
            Text = text;
            Path = path;
            IsAvailable = request => true;
        }

        public string Text { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public Func<RequestContext, bool> IsAvailable { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path)
        {
            Url = url;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    /// <summary>Metadata of one edited property as the edit UI sends it to its client widget.</summary>
    public class ExtendedMetadata
    {
        public ExtendedMetadata()
        {
            AdditionalValues = new Dictionary<string, object>();
            EditorConfiguration = new Dictionary<string, object>();
            OverlayConfiguration = new Dictionary<string, object>();
            CustomEditorSettings = new Dictionary<string, object>();
        }

        public object Model { get; set; }
        public ExtendedMetadata Parent { get; set; }
        public string PropertyName { get; set; }
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> AdditionalValues { get; private set; }
        public IDictionary<string, object> EditorConfiguration { get; private set; }
        public IDictionary<string, object> OverlayConfiguration { get; private set; }
        public IDictionary<string, object> CustomEditorSettings { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class ClientEditorAttribute : Attribute
    {
        public string ClientEditingClass { get; set; }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        /// <summary>Hands the descriptor's client editing class to the metadata.</summary>
        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            if (!string.IsNullOrEmpty(ClientEditingClass))
                metadata.ClientEditingClass = ClientEditingClass;
        }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName)
        {
            StoreName = storeName;
        }

        public string StoreName { get; private set; }
    }

    public abstract class RestControllerBase : Controller
    {
    }

    /// <summary>Supplies the value of a REST action parameter from the request, or null when it does not handle it.</summary>
    public interface IRestControllerValueProvider
    {
        object GetParameterValue(ControllerContext controllerContext, ParameterDescriptor parameterDescriptor);
    }
}

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute
    {
        public string PlugInAreas { get; set; }
        public string Categories { get; set; }
        public string WidgetType { get; set; }
        public string LanguagePath { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
