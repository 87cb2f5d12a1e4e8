/*
 * Maps a thumbnail response: the key "thumbnails" fills a single Thumbnail object whose Uri list
 * holds every thumbnail address.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class ThumbnailDocument : DocumentBase
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "thumbnails")]
        public Thumbnail Thumbnail;
    }

    [DataContract]
    public class Thumbnail : DocumentBase
    {
        [DataMember(Name = "uri")]
        public List<String> Uri;
    }
}
