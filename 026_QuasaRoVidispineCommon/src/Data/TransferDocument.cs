/*
 * Maps a transfer's JSON description: its name, state and priority as strings, the transferred
 * count as a long, and the id of the file concerned.
 */
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class TransferDocument : DocumentBase
    {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "state")]
        public string State;

        [DataMember(Name = "priority")]
        public string Priority;

        [DataMember(Name = "transferred")]
        public long Transferred;

        [DataMember(Name = "fileId")]
        public string FileId;
    }
}
