/*
 * Carries what is exported for one media item: export type, item Id, vault name, date added, name,
 * metadata list and category list.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class ExportMetadataInfo
    {
        public ExportMetadataTypes ExportType { get; set; }

        public int MediaItemId { get; set; }
        public string VaultName { get; set; }
        public long DateAdded { get; set; }
        public string Name { get; set; }
        public List<Metadata> Metadata { get; set; }
        public List<string> Categories { get; set; }

        public ExportMetadataInfo()
        {
        }

        /// <summary>
        /// Shallow copy: Metadata and Categories point to the same list instances as the source, so
        /// a change to either list is seen through both objects.
        /// </summary>
        public ExportMetadataInfo(ExportMetadataInfo info)
        {
            Name = info.Name;
            Metadata = info.Metadata;
            Categories = info.Categories;
            ExportType = info.ExportType;
            MediaItemId = info.MediaItemId;
            VaultName = info.VaultName;
            DateAdded = info.DateAdded;
        }
    }
}
