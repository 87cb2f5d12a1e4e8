/*
 * View model for a media storage type. The entity constructor copies the id, priority and type
 * name and marks the type enabled. NumberOfMedia and HasContent are left for callers to fill, and
 * the parameterless constructor leaves every value at its default.
 */
using System;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class MediaStorageTypeViewModel
    {
        public MediaStorageTypeViewModel(DbMediaStorageType dbMediaStorageType)
        {
            Type = dbMediaStorageType.Type;
            MediaStorageTypeId = dbMediaStorageType.MediaStorageTypeId;
            Priority = dbMediaStorageType.Priority;
            Enabled = true;
        }
        public MediaStorageTypeViewModel()
        {
        }

        public int MediaStorageTypeId { get; set; }
        public int Priority { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public int NumberOfMedia { get; set; }
        public bool HasContent { get; set; }
    }
}
