// Stand-in for EPiServer CMS (EPiServer.Core.PropertySettings): property settings and their repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace EPiServer.Core.PropertySettings
{
    public interface IPropertySettings
    {
        IPropertySettings GetDefaultValues();
        IPropertySettings Copy();
        Guid Id { get; set; }
    }

    public abstract class PropertySettingsBase : IPropertySettings
    {
        public Guid Id { get; set; }

        public abstract IPropertySettings GetDefaultValues();

        public virtual IPropertySettings Copy()
        {
            return (IPropertySettings)MemberwiseClone();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PropertySettingsAttribute : Attribute
    {
        public PropertySettingsAttribute(Type settingsType, bool useGlobalSettings)
        {
            SettingsType = settingsType;
            UseGlobalSettings = useGlobalSettings;
        }

        public Type SettingsType { get; private set; }
        public bool UseGlobalSettings { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PropertySettingsUIAttribute : Attribute
    {
        public Type AdminControl { get; set; }
    }

    public abstract class PropertySettingsControlBase : WebControl
    {
        public abstract void LoadSettingsUI(IPropertySettings settings);
        public abstract void UpdateSettings(IPropertySettings settings);
    }

    /// <summary>A property definition's settings, keyed by settings type name.</summary>
    public class PropertySettingsContainer
    {
        private readonly Dictionary<string, PropertySettingsWrapper> _settings = new Dictionary<string, PropertySettingsWrapper>();

        public Dictionary<string, PropertySettingsWrapper> Settings { get { return _settings; } }
    }

    public class PropertySettingsWrapper
    {
        public PropertySettingsWrapper()
        {
        }

        public PropertySettingsWrapper(string displayName, bool isGlobal, bool isDefault, IPropertySettings settings)
        {
            DisplayName = displayName;
            IsGlobal = isGlobal;
            IsDefault = isDefault;
            PropertySettings = settings;
            Id = settings != null ? settings.Id : Guid.Empty;
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsGlobal { get; set; }
        public bool IsDefault { get; set; }
        public IPropertySettings PropertySettings { get; set; }

        /// <summary>A new, unsaved copy of these settings.</summary>
        public PropertySettingsWrapper Copy()
        {
            var settings = PropertySettings.Copy();
            settings.Id = Guid.Empty;
            return new PropertySettingsWrapper(DisplayName, IsGlobal, false, settings) { Id = Guid.Empty };
        }
    }

    public interface IPropertySettingsRepository
    {
        IEnumerable<PropertySettingsWrapper> GetGlobals(Type settingsType);
        PropertySettingsWrapper GetDefault(Type settingsType);
        void SaveGlobal(PropertySettingsWrapper wrapper);
        void SetDefault(Guid id);
    }

    /// <summary>Global property settings of the site, kept in memory for the process.</summary>
    public class PropertySettingsRepository : IPropertySettingsRepository
    {
        private static readonly List<PropertySettingsWrapper> Globals = new List<PropertySettingsWrapper>();

        public IEnumerable<PropertySettingsWrapper> GetGlobals(Type settingsType)
        {
            lock (Globals)
                return Globals.Where(w => settingsType.IsInstanceOfType(w.PropertySettings)).ToList();
        }

        /// <summary>The default global settings of a type; made from the type's default values when none is saved.</summary>
        public PropertySettingsWrapper GetDefault(Type settingsType)
        {
            lock (Globals)
            {
                var wrapper = Globals.FirstOrDefault(w => w.IsDefault && settingsType.IsInstanceOfType(w.PropertySettings));
                if (wrapper != null)
                    return wrapper;
                var settings = ((IPropertySettings)Activator.CreateInstance(settingsType)).GetDefaultValues();
                wrapper = new PropertySettingsWrapper("Default settings", true, true, settings);
                SaveGlobal(wrapper);
                return wrapper;
            }
        }

        public void SaveGlobal(PropertySettingsWrapper wrapper)
        {
            lock (Globals)
            {
                if (wrapper.Id == Guid.Empty)
                {
                    wrapper.Id = Guid.NewGuid();
                    wrapper.PropertySettings.Id = wrapper.Id;
                }
                wrapper.IsGlobal = true;
                Globals.RemoveAll(w => w.Id == wrapper.Id);
                Globals.Add(wrapper);
            }
        }

        /// <summary>Makes the given settings the default of their type.</summary>
        public void SetDefault(Guid id)
        {
            lock (Globals)
            {
                var wrapper = Globals.Single(w => w.Id == id);
                foreach (var other in Globals.Where(w => w.PropertySettings.GetType() == wrapper.PropertySettings.GetType()))
                    other.IsDefault = false;
                wrapper.IsDefault = true;
            }
        }
    }
}
