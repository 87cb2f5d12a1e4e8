/*
 * Maps a JSON document whose "uri" member holds a list of URI strings.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class URIListDocument : DocumentBase
    {
        [DataMember(Name = "uri")]
        public List<string> Uri;
    }
}
