/*
 * Data classes for job lists and job logs, item metadata, poster lists and resource and transcoder
 * descriptions, with no behaviour beyond one computed property. The job, metadata and poster
 * classes use DataContract with explicit member names, so only members marked DataMember are read
 * or written, under the names given. The resource-side classes carry no DataContract attributes,
 * so no wire names are set for them here. Documents nest: a job log holds tasks that hold
 * sub-tasks and steps, and metadata holds time spans that hold fields that hold values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class JobListDocument : DocumentBase
    {
        [DataMember(Name="hits")]
        public int Hits;
        /// <summary>
        /// Stays null when the payload has no job member, since DataContract deserialization runs
        /// no field initializers.
        /// </summary>
        [DataMember(Name="job")]
        public List<JobDocument> Job;
    }

    /// <summary>
    /// Non-generic, so it does not clash with the generic KeyValuePair from
    /// System.Collections.Generic imported above.
    /// </summary>
    [DataContract]
    public class KeyValuePair
    {
       [DataMember(Name="key")]
        public String Key;
       [DataMember(Name = "value")]
        public String Value;
    }

    [DataContract]
    public class JobLog
    {
        [DataMember(Name="task")]
        public List<JobTask> Tasks;
    }

    [DataContract]
    public class StepBase
    {
       /// <summary>
       /// A missing timestamp leaves the default DateTime.MinValue.
       /// </summary>
       [DataMember(Name="timestamp")]
       public DateTime Time;
       /// <summary>
       /// A missing description leaves the field null instead of failing deserialization.
       /// </summary>
       [DataMember(Name = "description", IsRequired = false)]
       public String Description;
    }

    /// <summary>
    /// This class shares its name with System.Threading.Tasks.Task, so any file that imports both
    /// namespaces must qualify one of them.
    /// </summary>
    [DataContract]
    public class Task : StepBase
    {
        [DataMember(Name="step")]
        public string Step;
        [DataMember(Name = "status")]
        public string Status;
        /// <summary>
        /// Sub-steps are typed as StepBase, so only their timestamp and description are read, even
        /// if the payload carries step or status on them.
        /// </summary>
        [DataMember(Name = "subStep")]
        public List<StepBase> SubSteps;
    }

    [DataContract]
    public class JobTask : Task
    {
        [DataMember(Name="id")]
        public int Id;
        /// <summary>
        /// Sub-tasks are plain Task, so they carry no id, no attempts and no Number; only top-level
        /// tasks do.
        /// </summary>
        [DataMember(Name = "subTask")]
        public List<Task> SubTasks;
        [DataMember(Name = "attempts")]
        public int Attempts { get; set; }

        /// <summary>
        /// The task's step as a number (0 when the step is not one).
        /// </summary>
        public int Number => int.TryParse(Step, out var number) ? number : 0;
    }

    [DataContract]
    public class MetaData : DocumentBase
    {
      [DataMember(Name="revision")]
       public String Revision;
       /// <summary>
       /// TimeSpan resolves to the class declared in this namespace, not System.TimeSpan, because
       /// the enclosing namespace is searched before using directives.
       /// </summary>
       [DataMember(Name = "timespan")]
       public List<TimeSpan> TimeSpan;
        /// <summary>
        /// Without DataMember this property is never serialized or filled from a payload; only code
        /// can set it.
        /// </summary>
        public String Group { get; set; }
    }

    [DataContract]
    public class TimeSpan : DocumentBase
    {
      /// <summary>
      /// Start and End stay raw strings; nothing here parses them into times.
      /// </summary>
      [DataMember(Name="start")]
        public string Start;
        [DataMember(Name = "end")]
        public String End;
        [DataMember(Name = "field")]
        public List<Field> Field;
    }

    [DataContract]
    public class Field : DocumentBase
    {
        [DataMember(Name="name")]
       public String Name;
      /// <summary>
      /// Each value is wrapped in its own Value object, so a field with several values arrives as a
      /// list of objects that each have a "value" member.
      /// </summary>
      [DataMember(Name="value")]
       public List<Value> Value;
    }

    [DataContract]
    public class Value : DocumentBase
    {
      [DataMember(Name="value")]
       public String StringValue;
    }

    [DataContract]
    public class MetadataListDocument : DocumentBase
    {
      [DataMember(Name="item")]
       public List<Item> Item;
    }

    [DataContract]
    public class PosterDocument : DocumentBase
    {
      [DataMember(Name="id")]
        public String Id;
        [DataMember(Name = "posters")]
        public Posters Posters;
    }

    [DataContract]
    public class Posters : DocumentBase
    {
        /// <summary>
        /// Plain strings, not System.Uri, so a malformed address is kept as received.
        /// </summary>
        [DataMember(Name="uri")]
        public List<string> Uri;
    }


    [System.CLSCompliant(false)]
    public class ResourceDocument : DocumentBase
    {
        public String Id { get; set; }
        public String State { get; set; }
        public VidinetServiceType Vidinet { get; set; }

        public TranscoderType Transcoder { get; set; }

        public ThumbnailServiceType Thumbnail { get; set; }
    }

    public class ThumbnailServiceType
    {
        public String Path { get; set; }

        public String Mode { get; set; }
    }
    
    [System.CLSCompliant(false)]
    public class TranscoderType : DocumentBase
    {
        public String Type { get; set; }
        /// <summary>
        /// Unlike Posters.Uri, this is a System.Uri, so it holds a parsed address rather than raw
        /// text.
        /// </summary>
        public Uri Url { get; set; }
        public String Version { get; set; }
        public String ReverseAddress { get; set; }
        public String ReverseAddressDetected { get; set; }
        public TranscoderDirectAccess[] DirectAccess { get; set; }
        public String State { get; set; }
        public JobStatusType[] Job { get; set; }
        public TranscoderConfigurationType Configuration { get; set; }
        /// <summary>
        /// The same type nests here, so transcoders can form a tree of any depth.
        /// </summary>
        public TranscoderType[] Transcoder { get; set; }
        public int Weight { get; set; }
        public int MaxJob { get; set; }
    }

    [System.CLSCompliant(false)]
    public class TranscoderConfigurationType
    {
        public String Address { get; set; }
        public int Port { get; set; }
        public int EncoderThreads { get; set; }
        public int DecoderOfferThreads { get; set; }

        public string ApiUsername { get; set; }

        public string ApiPassword { get; set; }

        public ResolutionType ThumbnailResolution { get; set; }

        public TimeCodeType  ThumbnailPeriod { get; set; }

        public bool BilinearEffects { get; set; }

        public String DataPath { get; set; }

        public String PresetPath { get; set; }

        public String TempPath { get; set; }

        public int Vp6EncoderPoolSize { get; set; }

        public String Logo { get; set; }

        public String LogLevel { get; set; }

        public int ReadBufferLength { get; set; }

        public int DataBufferSize { get; set; }

        public int DataBufferWriteSize { get; set; }

        public String DataBufferFlushTime { get; set; }

        public String ColorProfilePath { get; set; }

        public String RedDecoderType { get; set; }
    }


    public class JobStatusType
    {
       public Uri StatusUri { get; set; }
       public String Id { get; set; }
       public Boolean IsRunning { get; set; }
       public Boolean IsPaused { get; set; }
       public Double Walltime { get; set; }
       public int Exitcode { get; set; }
       public String Message { get; set; }
       public float Progress { get; set; }
       public float EstimatedTimeLeft { get; set; }
    }

    public class TranscoderDirectAccess
    {
        public string Filter { get; set; }

        public Rewrite Rewrite { get; set; }
    }

    public class Rewrite
    {
        /// <summary>
        /// Pattern and Replacement are held as plain strings; nothing in this class applies them.
        /// </summary>
        public string Pattern { get; set; }

        public string Replacement { get; set; }
    }

    [System.CLSCompliant(false)]
    public class ResourceListDocument : DocumentBase
    {
        public List<ResourceDocument> Resource { get; set; }
    }

    public class ResourceType : DocumentBase
    {
        public Uri Url { get; set; }

        public String Type { get; set; }
    }

    public class ResourceTypeListDocument : DocumentBase
    {
        /// <summary>
        /// Spelled with a lowercase t, unlike the ResourceType element type it holds.
        /// </summary>
        public List<ResourceType> Resourcetype { get; set; }
    }

    public class VidinetServiceType 
    {
        public String Url { get; set; }
        public String Endpoint { get; set; }
        public String Type { get; set; }
        public String Name { get; set; }
        public String State { get; set; }
        /// <summary>
        /// An array, so a service can list several schemes at once.
        /// </summary>
        public String[] Scheme { get; set; }
    }

}
