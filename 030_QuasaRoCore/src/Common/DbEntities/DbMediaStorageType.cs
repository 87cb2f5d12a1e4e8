/*
 * Stores one media storage type: its type name, Priority and Settings text.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaStorageType
    {
        public int MediaStorageTypeId { get; set; }
        public string Type { get; set; }
        public int Priority { get; set; }
        public string Settings { get; set; }
    }
}
