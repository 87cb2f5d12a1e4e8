using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.VaultSynchronization.Util;

namespace QuasaRo.Core.VaultSynchronization.Models
{
    /// <summary>
    /// Wraps around regular MediaItem instance and provides additional properties/methods used for local media items
    /// </summary>
    public class LocalMediaItem : HashedMediaItem
    {
        /// <summary>
        /// Local media item instance
        /// </summary>
        /// <param name="item"></param>
        /// <param name="helper"></param>
        public LocalMediaItem(MediaItem item, SlaveIvHelper helper)
        {
            // The helper is stored before EnsureLocalMetadata runs so later calls that reach the
            // shared definition and category caches have it available.
            this._helper = helper;
            //Handle the case of listmediaitem returning incomplete metadata list - mediaitem.getfrommediaids returns correct full list
            item.Metadata = item.Metadata ?? new List<Metadata>();
            // Both lists are forced non-null here because every method below calls First, Add or
            // Clear on them without a null check.
            item.Categories = item.Categories ?? new List<Category>();
            this.MediaItem = item;
            //Create entry if not already in item(normal operation)
            EnsureLocalMetadata(SlaveIvHelper.MddVaultSyncOriginalMediaItemInfo);
        }

        /// <summary>
        /// Reference to the container helper
        /// </summary>
        private SlaveIvHelper _helper;

        /// <summary>
        /// Private backing instance for RemoteMediaItemInfo
        /// </summary>
        private RemoteMediaItemInfo _mediaItemInfo;

        /// <summary>
        /// Instance that contains media item data info from remote
        /// </summary>
        public RemoteMediaItemInfo RemoteMediaItemInfo
        {
            get
            {
                //Deserialize from varchar metadata
                if (_mediaItemInfo == null)
                {
                    // First throws when the entry is absent; the constructor always adds an entry
                    // for the sync info definition, and this lookup relies on that entry carrying
                    // this name.
                    var md = MediaItem.Metadata.First(m => m.Name == "VaultSyncOriginalMediaItemInfo");
                    // A null value means the item has not yet been synchronized, so the property
                    // stays null and all three hash overrides below return null.
                    if (md.Value != null)
                    {
                        // Only the first read deserializes; later reads return the cached object,
                        // so changes written straight to the metadata value are not seen
                        // afterwards.
                        _mediaItemInfo = JsonConvert.DeserializeObject<RemoteMediaItemInfo>(md.Value.ToString());
                    }
                }
                return _mediaItemInfo;
            }
            set
            {
                // The cache is updated even when no matching metadata entry exists, so the value
                // then lives only in memory and is not persisted with the item.
                _mediaItemInfo = value;
                //Serialise the value to current local metadata - or skip if it doesn't exist
                var md = MediaItem.Metadata.FirstOrDefault(m => m.Name == "VaultSyncOriginalMediaItemInfo");
                if (md != null)
                {
                    md.Value = _mediaItemInfo == null ? null : JsonConvert.SerializeObject(_mediaItemInfo);
                }
            }
        }

        /// <summary>
        /// The precalculated metadata hash code
        /// </summary>
        public override string MetadataHashCode => this.RemoteMediaItemInfo?.MetadataHash;

        /// <summary>
        /// The precalculated category hash code
        /// </summary>
        public override string CategoryHashCode => this.RemoteMediaItemInfo?.CategoryHash;

        /// <summary>
        /// The precalculated version hash code
        /// </summary>
        public override string VersionHashCode => this.RemoteMediaItemInfo?.VersionId.ToString();

        /// <summary>
        /// Ensures that a metadatadefinition referring to a remote metadata definition
        /// exists locally
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public MetadataDefinition EnsureLocalMetadataDefinition(MetadataDefinition source)
        {
            // Definitions are matched on both name and type, so a field with the same name but a
            // different type gets its own new definition.
            var newDef = _helper.MetadataDefinitions.FirstOrDefault(md => md.Name == source.Name && md.MetadataType == source.MetadataType);
            if (newDef == null)
            {
                // Id is reset to 0 so the save creates a new local record instead of updating one
                // with the remote id.
                newDef = new MetadataDefinition(source)
                {
                    Id = 0,
                    SourceMetadataDefinitions = null,
                    MetadataDefinitionType = MetadataDefinitionTypes.SynchronizedUser
                };

                newDef.Id = _helper.MetadataDefinitionService.Save(newDef);
                // The saved definition is added to the shared cache so later items reuse it rather
                // than saving a duplicate.
                _helper.MetadataDefinitions.Add(newDef);
            }
            return newDef;
        }

        /// <summary>
        /// Sets a metadata value in the locally associated media item
        /// </summary>
        /// <param name="def">Metadata definition to add/update</param>
        /// <param name="mdValue">Value to set in metadata</param>
        /// <returns>The local metadata - same as passed in if already set otherwise a new one</returns>
        public Metadata EnsureLocalMetadataWithValue(MetadataDefinition def, object mdValue)
        {
            Metadata md = MediaItem.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == def.Id);
            // An existing entry is overwritten even with null, but a null value never creates a
            // new entry; the method then returns null.
            if (md != null)
                md.Value = mdValue;
            else if (mdValue != null)
            {
                md = Metadata.CreateInstance(def, null, false, false, false, false);
                md.Value = mdValue;
                MediaItem.Metadata.Add(md);
            }
            return md;
        }

        /// <summary>
        /// Ensures that a metadata definition exists in the media item and returns a reference to it
        /// </summary>
        /// <param name="def"></param>
        /// <returns></returns>
        public Metadata EnsureLocalMetadata(MetadataDefinition def)
        {
            Metadata md = MediaItem.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == def.Id);
            if (md == null)
            {
                md = Metadata.CreateInstance(def, null, false, false, false, false);
                MediaItem.Metadata.Add(md);
            }
            
            return md;
        }

        /// <summary>
        /// Method that saves missing categories from remote media item
        /// </summary>
        /// <param name="source">Categories from remote media item</param>
        /// <returns></returns>
        public List<Category> EnsureLocalCategories(List<Category> source)
        {
            //We have all categories in MediaItem.Categories now but only the top level ones are linked from there
            //meaning we need to find remote categories with no parentId - these are top level ones, and using them we then step down their chain
            //linking remote parents with local parents
            List<Category> res = new List<Category>();

            //Level 0 (root) categories
            var cat0 = source.Where(c => c.ParentId == 0).ToList();
            //Level 1 categories
            var cat1 = source.Where(c => cat0.Select(cc => cc.Id).Contains(c.ParentId)).ToList();
            //Level 2 categories
            var cat2 = source.Where(c => cat1.Select(cc => cc.Id).Contains(c.ParentId)).ToList();
            
            // Only three levels are rebuilt: roots, their children and grandchildren. Remote
            // categories deeper than level 2, or whose parent is not in the source list, are
            // ignored.
            foreach (var catRemote0 in cat0)
            {
                //Look for local category with same name - or create it new
                var catLocal0 = _helper.Categories.FirstOrDefault(c => c.Name == catRemote0.Name &&
                                                                       c.ParentId == 0);
                if (catLocal0 == null)
                {
                    catLocal0 = new Category();
                    catLocal0.Name = catRemote0.Name;
                    catLocal0.ParentId = 0;
                }

                //If it has no ID save it
                if (catLocal0.Id == 0)
                {
                    // The root is saved before its children are built because each child takes
                    // catLocal0.Id as its ParentId; with Id 0 the children would look like roots.
                    catLocal0 = _helper.CategoryService.Save(catLocal0);
                    _helper.Categories.Add(catLocal0);
                }
                res.Add(catLocal0);

                foreach (var catRemote1 in cat1.Where(cc => cc.ParentId == catRemote0.Id))
                {
                    // Children are looked up only among the local parent's loaded Categories, not
                    // in the shared cache, so a child missing from that list is saved again as
                    // new.
                    var catLocal1 = catLocal0.Categories.FirstOrDefault(c =>
                        c.Name == catRemote1.Name &&
                        c.ParentId == catLocal0.Id);
                    //No category, assume its a new one pending the assignment of category ID
                    if (catLocal1 == null)
                    {
                        //Create a local category with a reference to the above
                        catLocal1 = new Category();
                        catLocal1.Name = catRemote1.Name;
                        catLocal1.ParentId = catLocal0.Id;
                    }

                    // Level 1 categories must have an id before level 2 children are built, since
                    // the children copy it as their ParentId.
                    if (catLocal1.Id == 0)
                        catLocal1 = _helper.CategoryService.Save(catLocal1);
                    res.Add(catLocal1);

                    foreach (var catRemote2 in cat2.Where(cc => cc.ParentId == catRemote1.Id))
                    {
                        var catLocal2 = catLocal1.Categories.FirstOrDefault(c =>
                            c.Name == catRemote2.Name &&
                            c.ParentId == catLocal1.Id);
                        //No category, assume its a new one pending the assignment of category ID
                        if (catLocal2 == null)
                        {
                            //Create a local category with a reference to the above
                            catLocal2 = new Category();
                            catLocal2.Name = catRemote2.Name;
                            catLocal2.ParentId = catLocal1.Id;
                        }

                        //In this case as we have no depth below level 2 we need to save instant to get identity set
                        if (catLocal2.Id == 0)
                            catLocal2 = _helper.CategoryService.Save(catLocal2);

                        res.Add(catLocal2);

                        //Locally add new category as child - but only if it doesn't already exist
                        catLocal1.Categories.Add(catLocal2);
                        // Distinct removes the entry just added when the same instance is already
                        // present; it compares by reference unless Category overrides equality.
                        catLocal1.Categories = catLocal1.Categories.Distinct().ToList();
                    }

                    //Locally add new category as child - but only if it doesn't already exist
                    catLocal0.Categories.Add(catLocal1);
                    catLocal0.Categories = catLocal0.Categories.Distinct().ToList();
                }
            }

            return res;
        }

        /// <summary>
        /// Apply all remote categories to local media item
        /// </summary>
        /// <param name="itemSource">Remote media item</param>
        public void ApplyCategories(RemoteMediaItem itemSource)
        {
            // Existing local categories are replaced, not merged, so categories removed on the
            // remote side disappear locally.
            MediaItem.Categories.Clear();
            this.MediaItem.Categories.AddRange(this.EnsureLocalCategories(itemSource.MediaItem.Categories));
        }

        /// <summary>
        /// Apply all metadata from source item with a prefixed metadata name
        /// This method reads metadata from source which is the full list, meaning
        /// that all values for a given metadata, even if it has several, are read
        /// </summary>
        /// <param name="itemSource">The media item to copy from</param>
        /// <param name="prefix">Prefix to metadata name</param>
        public void ApplyMetadata(RemoteMediaItem itemSource, string prefix)
        {
            //Copy all remote metadata to local
            foreach (var mdRemote in itemSource.MediaItem.Metadata)
            {
                var remoteMdDef = itemSource.MetadataDefinitions.FirstOrDefault(m => m.Id == mdRemote.MetadataDefinitionId);
                if (remoteMdDef == null)
                {
                    Log.Error("Remote metadatadefinition is missing! " + mdRemote.Name);
                    // This return stops the whole copy, so remote metadata after the first missing
                    // definition is not applied either.
                    return;
                }

                // The prefix keeps copied fields apart from local ones, e.g. prefix "Remote" and
                // field "Title" gives "Remote_Title".
                MetadataDefinition newDef = new MetadataDefinition(remoteMdDef)
                {
                    Id = 0,
                    SourceMetadataDefinitions = null,
                    Name = prefix + "_" + remoteMdDef.Name,
                    MetadataDefinitionType = MetadataDefinitionTypes.SynchronizedUser
                };

                newDef = EnsureLocalMetadataDefinition(newDef);

                //Using the new definition create a new metadata to be fed to the save method
                Metadata newMd = EnsureLocalMetadataWithValue(newDef, mdRemote.Value);
                if (newMd != null)
                    newMd.Value = mdRemote.Value;
            }
        }
    }
}
