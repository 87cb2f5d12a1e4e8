/*
 * Models storage resources and their access methods as data contracts, plus plain property classes
 * for configuration values and database purging settings. StorageDocument is the one type with
 * logic: it checks whether free capacity can hold a media size times a rendition count, and it
 * reports free space as a whole percentage. StorageListDocument wraps many storages.
 * StorageSpecDocument and MethodSpec are reduced shapes with no ids, state, timestamps or free
 * capacity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuasaRo.Vidispine.Common.Configuration;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class StorageDocument : DocumentBase
    {
        [DataMember(Name = "id")]
        public string Id;

        [DataMember(Name="state")]
        public string State;

        [DataMember(Name="type")]
        public string Type;

        [DataMember(Name="capacity")]
        public long Capacity; 

        [DataMember(Name="freeCapacity")]
        public long FreeCapacity;

        [DataMember(Name="timestamp")]
        public DateTime Timestamp;

        [DataMember(Name="method")]
        public List<Method> Method;

        [DataMember(Name="metadata")]
        public MetaData Metadata;

        [DataMember(Name="lowWatermark")]
        public long LowWatermark;

        [DataMember(Name="highWatermark")]
        public long HighWatermark;

        [DataMember(Name="autoDetect")]
        public bool AutoDetect;

        [DataMember(Name="showImportables")]
        public bool ShowImportables;

        /// <summary>
        /// The count is one more than the number of comma-separated ImportTag entries. For example,
        /// "a,b" gives 3, so a media size of 10 needs FreeCapacity above 30, and exactly 30 fails.
        /// An empty ImportTag still gives 2, and a null one throws.
        /// </summary>
        public bool HasEnoughDiskspace(VidispineConfig config, long mediaSize)
        {
            var renditionCount = config.ImportTag.Split(',').Length + 1;
            return FreeCapacity > (mediaSize * renditionCount);
        }

        /// <summary>
        /// Multiplies before dividing so the long arithmetic keeps precision, then truncates: 250
        /// free of 1000 gives 25, 999 of 1000 gives 99; dividing first would give 0 for anything
        /// below full.
        /// </summary>
        public int GetFreeSpacePercentage()
        {
          // A zero capacity reports 0 percent instead of dividing by zero.
          if (Capacity == 0)
            return 0;
          return (int)(100 * FreeCapacity / Capacity);
        }
    }

    [DataContract]
    public class Method
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "uri")]
        public string Uri;
        [DataMember(Name = "read")]
        public bool Read;
        [DataMember(Name = "write")]
        public bool Write;
        [DataMember(Name = "browse")]
        public bool Browse;
        /// <summary>
        /// An absent lastSuccess leaves DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "lastSuccess", IsRequired = false)]
        public DateTime LastSuccess;
        [DataMember(Name = "type")]
        public string Type;
    }

    /// <summary>
    /// Unlike the storage types these classes carry no DataContract attributes, so any serializer
    /// sees plain public properties under their own names.
    /// </summary>
    public class ConfigurationPropertyType : DocumentBase
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime LastChange { get; set; }
    }

    /// <summary>
    /// Groups four purging settings. ChangeLog has only ages. The others add a target Uri and a
    /// Compress flag, and AuditTrail and TransferLog also add a Batch size.
    /// </summary>
    public class DatabasePurgingConfigurationType : DocumentBase
    {
      public ChangeLogPurgingConfiguration ChangeLog { get; set; }
      public AuditTrailPurgingConfiguration AuditTrail { get; set; }
      public JobPurgingConfiguration Job { get; set; }
      public TransferLogPurgingConfiguration TransferLog { get; set; }
    }

    public class JobPurgingConfiguration
    {
      public int Age {get;set;}
      public Uri Uri {get;set;}
      public Boolean Compress {get;set;}
    }

    public class AuditTrailPurgingConfiguration
    {
      public int Age {get;set;}
      public Uri Uri {get;set;}
      public Boolean Compress {get;set;}
      public int Batch {get;set;}
    }

    public class TransferLogPurgingConfiguration
    {
      public int Age {get;set;}
      public int ForceAge {get;set;}
      public Uri Uri {get;set;}
      public Boolean Compress {get;set;}
      public int Batch {get;set;}
    }

    public class ChangeLogPurgingConfiguration
    {
      public int Age {get;set;}
      public int ForceAge {get;set;}
    }

    [DataContract]
    public class StorageListDocument : DocumentBase
    {
        [DataMember(Name = "storage")]
        public List<StorageDocument> Storage;
    }

    [DataContract]
    public class StorageSpecDocument : DocumentBase
    {
        [DataMember(Name="type")]
        public string Type;

        [DataMember(Name="capacity")]
        public long Capacity;

        [DataMember(Name="method")]
        public List<MethodSpec> Method;

        [DataMember(Name="lowWatermark")]
        public long LowWatermark;

        [DataMember(Name="highWatermark")]
        public long HighWatermark;

        [DataMember(Name="showImportables")]
        public bool ShowImportables;
    }

    [DataContract]
    public class MethodSpec
    {
        [DataMember(Name = "uri")]
        public string Uri;
        [DataMember(Name = "read")]
        public bool Read;
        [DataMember(Name = "write")]
        public bool Write;
        [DataMember(Name = "browse")]
        public bool Browse;
    }
    
}
