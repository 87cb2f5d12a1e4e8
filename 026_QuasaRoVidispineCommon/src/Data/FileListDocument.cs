/*
 * One page of a storage file listing: the total hit count, and the file entries read from the JSON
 * key "file".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class FileListDocument : DocumentBase
    {
        [DataMember(Name = "hits")]
        public int Hits;

        [DataMember(Name = "file")]
        public List<FileType> Files;
    }
}
