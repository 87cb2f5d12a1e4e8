/*
 * Holds one storage-type row of the setup form. A row built from a database record starts enabled,
 * with its id and priority copied. A row created empty has id 0 and is disabled. HasMediaItems
 * stays null when content was not checked or the check timed out.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class MediaStorageViewModel
    {
        public MediaStorageViewModel(DbMediaStorageType dbMediaStorageType)
        {
            Type = dbMediaStorageType.Type;
            MediaStorageTypeId = dbMediaStorageType.MediaStorageTypeId;
            Priority = dbMediaStorageType.Priority;
            Enabled = true;
        }

        public MediaStorageViewModel()
        {

        }

        public int MediaStorageTypeId { get; set; }

        public int Priority { get; set; }

        public string Type { get; set; }

        public bool Enabled { get; set; }

        public bool? HasMediaItems { get; set; }
    }
}
