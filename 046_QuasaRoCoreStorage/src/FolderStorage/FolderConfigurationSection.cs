/*
 * Declares the System.Configuration element types that describe folders. A folder collection holds
 * folder elements, and each has a required integer id, a required path, a required vault id and an
 * optional filter collection of named include entries. The configuration system builds elements
 * through CreateNewElement and keys them through GetElementKey. Folders are keyed by id and
 * filters by name.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace QuasaRo.Core.Storage.FolderStorage
{
    /// <summary>
    /// In the configuration file each entry is written as a 'folder' element instead of 'add'.
    /// </summary>
    [ConfigurationCollection(typeof( FolderConfigurationElement ), AddItemName = "folder")]
    public class FolderConfigurationElementCollection: ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FolderConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The Id is the collection key, so a folder entry is identified by its id and not by
            // its path.
            return ((FolderConfigurationElement)element).Id;
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "File")]
        public void Add(FolderConfigurationElement folder)
        {
            BaseAdd(folder);
        }
    }

    public class FolderConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Because the property is required, a folder element without an id attribute fails to
        /// load. IsKey makes the id the value that GetElementKey returns.
        /// </summary>
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public int Id
        {
            get { return (int)this["id"]; }
            set { this["id"] = value; }
        }

        [ConfigurationProperty("path", IsRequired = true)]
        public string Path
        {
            get { return (string)this["path"]; }
            set { this["path"] = value; }
        }

        [ConfigurationProperty("vaultId", IsRequired = true)]
        public int VaultId
        {
            get { return (int)this["vaultId"]; }
            set { this["vaultId"] = value; }
        }

        /// <summary>
        /// When the folder element has no filter child, the configuration system supplies an empty
        /// collection for this property.
        /// </summary>
        [ConfigurationProperty( "filter", IsRequired = false)]
        public FolderFilterConfigurationElementCollection Filter
        {
            get { return (FolderFilterConfigurationElementCollection)this["filter"]; }
            set { this["filter"] = value; }
        }
    }

    /// <summary>
    /// Filter entries are added with 'include' and can be managed with 'clear' and 'remove'. An
    /// inherited list can therefore be emptied or pruned at a lower configuration level.
    /// </summary>
    [ConfigurationCollection(typeof (FolderFilterConfigurationElement), 
        AddItemName = "include", 
        ClearItemsName = "clear", 
        RemoveItemName = "remove", 
        CollectionType = ConfigurationElementCollectionType.AddRemoveClearMap)]
    public class FolderFilterConfigurationElementCollection: ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FolderFilterConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Keying by Name means a 'remove' entry targets an include by its name.
            return ((FolderFilterConfigurationElement)element).Name;
        }

        public void Add( FolderFilterConfigurationElement filter )
        {
            BaseAdd(filter);
        }
    }

    public class FolderFilterConfigurationElement: ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string) this["name"]; }
            set { this["name"] = value; }
        }
    }
}
