/*
 * Describes one task definition as data: an id, a step number, flags, the bean and method it
 * names, its job type, and two optional dependency links of the same TaskDefinitionDependency
 * shape.
 */
using System;
using System.Runtime.Serialization;


namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class TaskDefinitionDocument : DocumentBase
    {
        [DataMember(Name = "id")]
        public int Id;
        [DataMember(Name = "description")]
        public string Description;
        [DataMember(Name = "flags")]
        public int Flags;
        [DataMember(Name = "extradata")]
        public string Extradata;
        [DataMember(Name = "bean")]
        public string Bean;
        [DataMember(Name = "method")]
        public string Method;
        [DataMember(Name = "plugin")]
        public bool Plugin;
        [DataMember(Name = "step")]
        public int Step;
        [DataMember(Name = "dependency")]
        public TaskDefinitionDependency Dependency;
        [DataMember(Name = "parallelDependency")]
        public TaskDefinitionDependency ParallelDependency;
        [DataMember(Name = "jobType")]
        public string JobType;
        [DataMember(Name = "cleanup")]
        public bool Cleanup;
        [DataMember(Name = "critical")]
        public bool Critical;
    }

    /// <summary>
    /// Holds a step number with Previous and AllPrevious flags. When a dependency key is absent the
    /// field is null, and a present one with missing members reads as step 0 and false.
    /// </summary>
    [DataContract]
    public class TaskDefinitionDependency
    {
        [DataMember(Name = "step")]
        public int Step;
        [DataMember(Name = "previous")]
        public bool Previous;
        [DataMember(Name = "allPrevious")]
        public bool AllPrevious;
    }
}
