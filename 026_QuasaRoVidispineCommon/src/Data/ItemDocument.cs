/*
 * Item as returned by the API, with the JSON keys thumbnails, posters, files, shape and metadata
 * mapped onto fields. Json.NET honours the DataMember names because the class is a DataContract,
 * so the Thumbnail field reads the plural key.
 */
using QuasaRo.Common;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class ItemDocument : DocumentBase
    {
        [DataMember(Name = "thumbnails")]
        public URIListDocument Thumbnail;
        [DataMember(Name = "posters")]
        public URIListDocument Posters;
        [DataMember(Name = "files")]
        public URIListDocument Files;
        [DataMember(Name = "shape")]
        [CLSCompliant(false)]
        public List<ShapeDocument> Shapes;
        [DataMember(Name = "metadata")]
        public MetaData MetaData;
    }
}
