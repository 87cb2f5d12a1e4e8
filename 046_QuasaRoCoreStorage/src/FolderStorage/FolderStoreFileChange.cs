/*
 * One observed file change in a configured folder: its path, previous path, folder configuration
 * id and kind of change.
 */
using System.IO;

namespace QuasaRo.Core.Storage.FolderStorage
{

    public class FolderStoreFileChange
    {
        public string Path { get; set; }
        public string OldPath { get; set; }

        public int FolderConfigId { get; set; }
        public WatcherChangeTypes ChangeType { get; set; }
    }
}
